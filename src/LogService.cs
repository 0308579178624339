/*
 * Appends timestamped, level-tagged lines to one log file per local day in the logs directory.
 * Writes are serialized with a one-slot semaphore so concurrent calls do not interleave.
 */
using System.Text;

namespace Pelmeno.SiteForge.Services;

public sealed class LogService
{
    private readonly string _logsDirectory;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public LogService(string logsDirectory)
    {
        _logsDirectory = logsDirectory;
        Directory.CreateDirectory(_logsDirectory);
    }

    public Task InfoAsync(string message) => WriteAsync("INFO", message);
    public Task WarningAsync(string message) => WriteAsync("WARN", message);
    public Task ErrorAsync(string message) => WriteAsync("ERROR", message);

    private async Task WriteAsync(string level, string message)
    {
        try
        {
            await _writeLock.WaitAsync();
            // The date in the name is local time, so a new file starts at local midnight.
            string file = Path.Combine(_logsDirectory, $"SiteForge-{DateTime.Now:yyyyMMdd}.log");
            string line = $"{DateTimeOffset.Now:O} [{level}] {Sanitize(message)}{Environment.NewLine}";
            await File.AppendAllTextAsync(file, line, Encoding.UTF8);
        }
        catch
        {
            // Logging must never interrupt project work or shell shutdown.
        }
        finally
        {
            // Releasing only while the single slot is taken avoids a SemaphoreFullException when
            // the wait did not acquire it.
            if (_writeLock.CurrentCount == 0)
            {
                _writeLock.Release();
            }
        }
    }

    /// <summary>
    /// Removes NUL characters from the message before it is written.
    /// </summary>
    private static string Sanitize(string message)
        => message.Replace("\0", string.Empty, StringComparison.Ordinal);
}

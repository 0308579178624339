/*
 * Tracks whether the previous run ended without a clean shutdown and, if so, offers its last
 * autosave for recovery. A marker file records an open session: BeginSessionAsync writes it and
 * CompleteSession deletes it. The constructor checks for the marker, so it must run before
 * BeginSessionAsync; otherwise the current session's own marker would count as an unclean
 * shutdown.
 */
using System.Text.Json;

namespace Pelmeno.SiteForge.Services;

public sealed class RecoveryService
{
    private readonly PortablePaths _paths;
    private readonly LogService _log;
    private readonly string _sessionMarkerPath;
    private readonly string _autosavePath;
    private readonly string _legacyAutosavePath;

    public RecoveryService(PortablePaths paths, LogService log)
    {
        _paths = paths;
        _log = log;
        _sessionMarkerPath = Path.Combine(_paths.RecoveryDirectory, "session-open.json");
        _autosavePath = Path.Combine(_paths.AutosaveDirectory, "current.autosave.json");
        _legacyAutosavePath = Path.Combine(_paths.AutosaveDirectory, "current.autosave.frpsfloor");
        // Fixed at construction, so later marker writes do not change it.
        HadUncleanShutdown = File.Exists(_sessionMarkerPath);
    }

    public bool HadUncleanShutdown { get; }

    public async Task BeginSessionAsync()
    {
        string marker = JsonSerializer.Serialize(new { startedAt = DateTimeOffset.Now, processId = Environment.ProcessId }, new JsonSerializerOptions { WriteIndented = true });
        await AtomicFile.WriteAllTextAsync(_sessionMarkerPath, marker);
    }

    public void CompleteSession()
    {
        try
        {
            if (File.Exists(_sessionMarkerPath))
            {
                File.Delete(_sessionMarkerPath);
            }
        }
        catch
        {
            // A stale marker is safer than blocking shutdown.
        }
    }

    /// <summary>
    /// Checks only for a JSON object at the root, not for floors, before overwriting the single
    /// autosave file.
    /// </summary>
    public async Task WriteAutosaveAsync(string contents)
    {
        ValidateProjectJson(contents);
        await AtomicFile.WriteAllTextAsync(_autosavePath, contents);
    }

    public async Task<RecoveryPayload?> ReadRecoveryAsync()
    {
        // The current autosave name wins over the legacy one when both exist.
        string? recoveryPath = File.Exists(_autosavePath) ? _autosavePath : File.Exists(_legacyAutosavePath) ? _legacyAutosavePath : null;

        // Without an unclean shutdown, no recovery is offered even if an autosave exists.
        if (!HadUncleanShutdown || recoveryPath is null)
        {
            return null;
        }

        string contents = await File.ReadAllTextAsync(recoveryPath);
        // Invalid JSON or a root that is not an object throws here, before any log entry is
        // written.
        ValidateProjectJson(contents);
        FileInfo info = new(recoveryPath);
        await _log.WarningAsync($"Recovery is available from {info.LastWriteTimeUtc:O}.");
        return new RecoveryPayload(contents, info.LastWriteTimeUtc, Path.GetFileName(recoveryPath));
    }

    private static void ValidateProjectJson(string contents)
    {
        using JsonDocument document = JsonDocument.Parse(contents);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Recovery data is not a project object.");
        }
    }
}

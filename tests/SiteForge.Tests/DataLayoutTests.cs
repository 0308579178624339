/*
 * Runs the data-folder services on a fresh portable layout under a temp folder. Checks the created
 * folders, the log lines, whole-file atomic writes, and when an autosave is offered for recovery.
 */
using System.Text.Json;
using Pelmeno.SiteForge.Models;
using Pelmeno.SiteForge.Services;

namespace Pelmeno.SiteForge.Tests;

/// <summary>
/// The services joined as the program joins them: PortablePaths, then LogService, then
/// RecoveryService.
/// </summary>
public sealed class DataLayoutTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly PortablePaths _paths;
    private readonly LogService _log;

    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with an empty layout and its
    /// own log.
    /// </summary>
    public DataLayoutTests()
    {
        _paths = PortablePaths.CreatePortable(_temp.Path);
        _paths.EnsureWritableLayout();
        _log = new LogService(_paths.LogsDirectory);
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void CreatesThePortableLayoutUnderTheBaseFolder()
    {
        foreach (string folder in new[] { "Data/Autosave", "Data/Recovery", "Data/Settings", "Data/Logs", "Data/Temp/WebView2", "Projects" })
        {
            Assert.True(Directory.Exists(Path.Combine(_temp.Path, folder)), folder);
        }
    }

    [Fact]
    public async Task AppendsEachLevelToTheDaysLog()
    {
        await _log.InfoAsync("opened");
        // The NUL character is expected to be dropped, so the line ends with recovery offered.
        await _log.WarningAsync("recovery\0 offered");
        await _log.ErrorAsync("save failed");

        // The log file is named from the local date, and Assert.Collection requires exactly these
        // three lines in this order.
        string[] lines = File.ReadAllLines(Path.Combine(_paths.LogsDirectory, $"SiteForge-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Collection(
            lines,
            line => Assert.EndsWith("[INFO] opened", line),
            line => Assert.EndsWith("[WARN] recovery offered", line),
            line => Assert.EndsWith("[ERROR] save failed", line));
    }

    [Fact]
    public async Task AtomicWritesReplaceTheWholeFileAndLeaveNoTemporaryFile()
    {
        string text = Path.Combine(_paths.ProjectsDirectory, "Lobby.sfplan");
        string image = Path.Combine(_paths.ProjectsDirectory, "Lobby.png");

        await AtomicFile.WriteAllTextAsync(text, "{\"floors\": [1, 2, 3, 4, 5]}");
        // Each second write is shorter than the first, so any bytes left over from the longer
        // content would fail the equality checks below.
        await AtomicFile.WriteAllTextAsync(text, "{\"floors\": []}");
        await AtomicFile.WriteAllBytesAsync(image, new byte[] { 1, 2, 3, 4 });
        await AtomicFile.WriteAllBytesAsync(image, new byte[] { 9 });

        Assert.Equal("{\"floors\": []}", File.ReadAllText(text));
        Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(image));
        Assert.Empty(Directory.GetFiles(_paths.ProjectsDirectory, "*.tmp"));
    }

    [Fact]
    public async Task OffersTheAutosaveOnlyAfterAnUncleanShutdown()
    {
        string legacy = Path.Combine(_paths.AutosaveDirectory, "current.autosave.frpsfloor");
        // This session begins but never completes, as after a crash, and writes
        // current.autosave.json beside an older current.autosave.frpsfloor file.
        RecoveryService crashed = new(_paths, _log);
        await crashed.BeginSessionAsync();
        await crashed.WriteAutosaveAsync("{\"current\": true}");
        File.WriteAllText(legacy, "{\"legacy\": true}");

        RecoveryService afterCrash = new(_paths, _log);
        // A second instance sees the unfinished session. The .json autosave wins while both files
        // exist, and the older file is returned once the .json file is deleted.
        RecoveryPayload? recovery = await afterCrash.ReadRecoveryAsync();
        Assert.Equal("{\"current\": true}", recovery?.Contents);
        Assert.Equal("current.autosave.json", recovery?.FileName);

        File.Delete(Path.Combine(_paths.AutosaveDirectory, "current.autosave.json"));
        Assert.Equal("{\"legacy\": true}", (await afterCrash.ReadRecoveryAsync())?.Contents);

        // Beginning and then completing a session leaves nothing for the next instance to recover.
        await afterCrash.BeginSessionAsync();
        afterCrash.CompleteSession();
        Assert.Null(await new RecoveryService(_paths, _log).ReadRecoveryAsync());
    }

    [Fact]
    public async Task RefusesAnAutosaveThatIsNotAnObject()
    {
        RecoveryService recovery = new(_paths, _log);

        // JSON that parses but is not an object raises InvalidDataException. Malformed JSON raises
        // a JsonException or subclass. Neither case may leave a file behind.
        await Assert.ThrowsAsync<InvalidDataException>(() => recovery.WriteAutosaveAsync("[]"));
        await Assert.ThrowsAnyAsync<JsonException>(() => recovery.WriteAutosaveAsync("{"));
        Assert.Empty(Directory.GetFiles(_paths.AutosaveDirectory));
    }
}

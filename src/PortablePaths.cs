/*
 * Resolves every directory the application reads or writes. They sit either beside the
 * application's base folder or, in the fallback, under the user's local application data and
 * Documents folders. The constructor is private, so instances come only from the two factories.
 * App and Updates always stay under the base folder, while all data folders hang off
 * DataDirectory. EnsureWritableLayout creates the tree and checks that it can be written.
 */
namespace Pelmeno.SiteForge.Services;

public sealed class PortablePaths
{
    /// <summary>
    /// All roots are made absolute here, so later Combine calls yield full paths even when a
    /// relative base is passed.
    /// </summary>
    private PortablePaths(string baseDirectory, string dataDirectory, string projectsDirectory, bool usesProfileFallback)
    {
        BaseDirectory = Path.GetFullPath(baseDirectory);
        AppDirectory = Path.Combine(BaseDirectory, "App");
        UpdatesDirectory = Path.Combine(BaseDirectory, "Updates");
        DataDirectory = Path.GetFullPath(dataDirectory);
        ProjectsDirectory = Path.GetFullPath(projectsDirectory);
        UsesProfileFallback = usesProfileFallback;
    }

    public string BaseDirectory { get; }
    public string AppDirectory { get; }
    public string UpdatesDirectory { get; }
    public string DataDirectory { get; }
    public string ProjectsDirectory { get; }
    public bool UsesProfileFallback { get; }
    public string AutosaveDirectory => Path.Combine(DataDirectory, "Autosave");
    public string RecoveryDirectory => Path.Combine(DataDirectory, "Recovery");
    public string SettingsDirectory => Path.Combine(DataDirectory, "Settings");
    public string LogsDirectory => Path.Combine(DataDirectory, "Logs");
    public string TempDirectory => Path.Combine(DataDirectory, "Temp");
    public string WebViewUserDataDirectory => Path.Combine(TempDirectory, "WebView2");

    public static PortablePaths CreatePortable(string baseDirectory)
        => new(baseDirectory, Path.Combine(baseDirectory, "Data"), Path.Combine(baseDirectory, "Projects"), false);

    /// <summary>
    /// UsesProfileFallback is true only for this layout.
    /// </summary>
    public static PortablePaths CreateProfileFallback(string baseDirectory)
    {
        string profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SiteForge", "SiteForge", "PortableFallback");
        string documentsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SiteForge", "Projects");
        return new PortablePaths(baseDirectory, profileRoot, documentsRoot, true);
    }

    public void EnsureWritableLayout()
    {
        foreach (string directory in new[] { DataDirectory, ProjectsDirectory, AutosaveDirectory, RecoveryDirectory, SettingsDirectory, LogsDirectory, TempDirectory, WebViewUserDataDirectory })
        {
            Directory.CreateDirectory(directory);
        }

        // Only Temp and Projects are probed, and a failed write or delete throws to the caller.
        // The GUID in the name keeps the probe from clashing with an existing file.
        foreach (string directory in new[] { TempDirectory, ProjectsDirectory })
        {
            string probe = Path.Combine(directory, $".write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "SiteForge write test");
            File.Delete(probe);
        }
    }
}

using System.Windows;
using Pelmeno.SiteForge.Services;

namespace Pelmeno.SiteForge;

/// <summary>
/// Creates the writable layout, the log, crash recovery and the checked manifest, then hands them
/// to the window. A start that fails is logged where a log exists, shown, and ends the program.
/// </summary>
public sealed partial class App : Application
{
    private RecoveryService? _recovery;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LogService? log = null;
        try
        {
            PortablePaths paths = CreateWritableLayout();
            log = new LogService(paths.LogsDirectory);
            // Constructed before BeginSessionAsync, which writes this session's marker.
            RecoveryService recovery = new(paths, log);
            await recovery.BeginSessionAsync();
            _recovery = recovery;
            var manifest = await AppManifestService.LoadAndValidateAsync(paths.AppDirectory);

            MainWindow window = new();
            MainWindow = window;
            window.Show();
            await window.StartAsync(paths, manifest, log, recovery, e.Args.FirstOrDefault());
        }
        catch (Exception ex)
        {
            if (log is not null)
            {
                await log.ErrorAsync($"Start failed: {ex}");
            }

            MessageBox.Show(ex.Message, "SiteForge", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _recovery?.CompleteSession();
        base.OnExit(e);
    }

    private static PortablePaths CreateWritableLayout()
    {
        PortablePaths paths = PortablePaths.CreatePortable(AppContext.BaseDirectory);
        try
        {
            paths.EnsureWritableLayout();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            paths = PortablePaths.CreateProfileFallback(AppContext.BaseDirectory);
            paths.EnsureWritableLayout();
        }

        return paths;
    }
}

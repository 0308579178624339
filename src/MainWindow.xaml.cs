using System.Windows;
using Microsoft.Web.WebView2.Core;
using Pelmeno.SiteForge.Models;
using Pelmeno.SiteForge.Services;

namespace Pelmeno.SiteForge;

public sealed partial class MainWindow : Window
{
    private const string AppHostName = "app.siteforge.example";

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the App folder's entry page and joins its messages to a BridgeService. When the page
    /// reports app-ready, a project named on the command line is opened, then recovery is offered.
    /// </summary>
    public async Task StartAsync(PortablePaths paths, AppManifest manifest, LogService log, RecoveryService recovery, string? projectPath)
    {
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, paths.WebViewUserDataDirectory);
        await WebView.EnsureCoreWebView2Async(environment);
        CoreWebView2 core = WebView.CoreWebView2;

        BridgeService? bridge = null;
        bridge = new BridgeService(core, paths, manifest, environment.BrowserVersionString, log, recovery, async _ =>
        {
            if (projectPath is not null)
            {
                await bridge!.OpenProjectFromPathAsync(projectPath);
            }

            await bridge!.NotifyRecoveryIfAvailableAsync();
        });
        core.WebMessageReceived += async (_, e) => await bridge.HandleAsync(e.WebMessageAsJson);

        core.SetVirtualHostNameToFolderMapping(AppHostName, paths.AppDirectory, CoreWebView2HostResourceAccessKind.Deny);
        core.Navigate($"https://{AppHostName}/{manifest.EntryFile}");
    }
}

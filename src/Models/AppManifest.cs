namespace Pelmeno.SiteForge.Models;

/// <summary>
/// The contents of App\app-manifest.json. AppManifestService checks every value before use.
/// </summary>
public sealed class AppManifest
{
    public string? Product { get; init; }
    public string? AppVersion { get; init; }
    public string? ProjectSchemaVersion { get; init; }
    public string? ShellApiRequired { get; init; }
    public string? EntryFile { get; init; }
}

/*
 * Reads app-manifest.json from the given folder and returns it only if every check passes;
 * otherwise it throws at the first failure. The checks run in order: folder exists, file exists,
 * JSON deserializes, the product matches exactly, the version and entry fields are non-blank, the
 * shell API is compatible, and the entry file exists inside the folder. Property names are matched
 * case-insensitively.
 */
using System.IO;
using System.Text.Json;
using Pelmeno.SiteForge.Models;

namespace Pelmeno.SiteForge.Services;

public static class AppManifestService
{
    private const string ExpectedProduct = "SiteForge";

    public static async Task<AppManifest> LoadAndValidateAsync(string appDirectory)
    {
        if (!Directory.Exists(appDirectory))
        {
            throw new DirectoryNotFoundException(
                $"The replaceable application folder was not found: {appDirectory}");
        }

        var manifestPath = Path.Combine(appDirectory, "app-manifest.json");
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException("App\\app-manifest.json is missing.", manifestPath);
        }

        var manifestText = await File.ReadAllTextAsync(manifestPath);
        var manifest = JsonSerializer.Deserialize<AppManifest>(
            manifestText,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("app-manifest.json is empty or invalid.");

        if (!string.Equals(manifest.Product, ExpectedProduct, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"Unexpected product in app-manifest.json: {manifest.Product}");
        }

        // Whitespace-only values count as missing, so later steps can treat these fields as set.
        if (string.IsNullOrWhiteSpace(manifest.AppVersion)
            || string.IsNullOrWhiteSpace(manifest.ProjectSchemaVersion)
            || string.IsNullOrWhiteSpace(manifest.ShellApiRequired)
            || string.IsNullOrWhiteSpace(manifest.EntryFile))
        {
            throw new InvalidDataException(
                "app-manifest.json is missing required version or entry-file values.");
        }

        // Version.Parse throws on a malformed string. The manifest passes only if both versions
        // share a major number and the required one is not newer: required 1.2 with shell 1.3
        // passes, 2.0 against 1.9 fails on major, and 1.4 against 1.3 fails.
        var required = Version.Parse(manifest.ShellApiRequired);
        var provided = Version.Parse(BridgeService.ApiVersion);
        if (required.Major != provided.Major || required > provided)
        {
            throw new InvalidDataException(
                $"The HTML application requires shell API {required}, " +
                $"but this shell provides {provided}.");
        }

        // The trailing separator stops a sibling folder such as "App2" from passing the prefix
        // test for "App". GetFullPath resolves "..", so an entry like "../x.html" falls outside
        // the root and is rejected.
        var appRoot = Path.GetFullPath(appDirectory).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var entryPath = Path.GetFullPath(Path.Combine(appDirectory, manifest.EntryFile));
        if (!entryPath.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(entryPath))
        {
            throw new InvalidDataException(
                $"The manifest entry file is missing or leaves the App folder: {manifest.EntryFile}");
        }

        return manifest;
    }
}

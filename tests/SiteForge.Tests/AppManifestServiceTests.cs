/*
 * Checks AppManifestService.LoadAndValidateAsync against App folders written into a fresh temp
 * folder for each test, and against the App folder beside the test assembly. WriteApp builds a
 * folder that passes. Each other test changes one value or removes the manifest, then checks which
 * exception comes back.
 */
using Pelmeno.SiteForge.Services;

namespace Pelmeno.SiteForge.Tests;

public sealed class AppManifestServiceTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    private string WriteApp(string product = "SiteForge", string shellApi = "1.0", string entryFile = "index.html")
    {
        string app = Path.Combine(_temp.Path, "App");
        Directory.CreateDirectory(app);
        File.WriteAllText(Path.Combine(app, "index.html"), "<!DOCTYPE html>");
        // This page sits one level above App, so the ../index.html case names a file that exists
        // and can fail only because it points outside the App folder.
        File.WriteAllText(Path.Combine(_temp.Path, "index.html"), "<!DOCTYPE html>");
        // The keys mix PascalCase, camelCase and all capitals, so reading every value back shows
        // that names match regardless of case.
        File.WriteAllText(
            Path.Combine(app, "app-manifest.json"),
            $$"""{"Product": "{{product}}", "appVersion": "2.1.0", "PROJECTSCHEMAVERSION": "3", "shellApiRequired": "{{shellApi}}", "entryFile": "{{entryFile}}"}""");
        return app;
    }

    [Fact]
    public async Task AcceptsAValidAppFolderReadingNamesCaseInsensitively()
    {
        var manifest = await AppManifestService.LoadAndValidateAsync(WriteApp());

        Assert.Equal("SiteForge", manifest.Product);
        Assert.Equal("2.1.0", manifest.AppVersion);
        Assert.Equal("3", manifest.ProjectSchemaVersion);
        Assert.Equal("index.html", manifest.EntryFile);
    }

    [Fact]
    public async Task LoadsTheShippedAppFolder()
    {
        var manifest = await AppManifestService.LoadAndValidateAsync(Path.Combine(AppContext.BaseDirectory, "App"));

        Assert.Equal("SiteForge", manifest.Product);
        Assert.Equal("1.0", manifest.ShellApiRequired);
        Assert.Equal("index.html", manifest.EntryFile);
    }

    /// <summary>
    /// Values must match exactly: lower-case siteforge fails although only its case differs, and
    /// 1.0 is the only shell API version these cases accept.
    /// </summary>
    [Theory]
    [InlineData("siteforge", "1.0", "index.html")]
    [InlineData("SiteForge", "1.1", "index.html")]
    [InlineData("SiteForge", "2.0", "index.html")]
    [InlineData("SiteForge", "0.9", "index.html")]
    [InlineData("SiteForge", "1.0", "../index.html")]
    [InlineData("SiteForge", "1.0", "missing.html")]
    public async Task RejectsAWrongProductShellApiOrEntryFile(string product, string shellApi, string entryFile)
    {
        string app = WriteApp(product, shellApi, entryFile);

        await Assert.ThrowsAsync<InvalidDataException>(() => AppManifestService.LoadAndValidateAsync(app));
    }

    [Fact]
    public async Task RejectsAFolderWithNoManifest()
    {
        string app = WriteApp();
        File.Delete(Path.Combine(app, "app-manifest.json"));

        await Assert.ThrowsAsync<FileNotFoundException>(() => AppManifestService.LoadAndValidateAsync(app));
    }
}

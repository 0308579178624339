/*
 * Receives JSON messages from the WebView2 page, checks their API version and sends each command
 * to a handler that shows a file dialog, reads or writes a file, and posts a JSON reply back
 * through the same web view. HandleAsync is the single entry point. Any exception from parsing,
 * version checking or a handler is logged and turned into a host-error reply, which carries the
 * request's id when one was parsed. Replies to requests carry the request id, while events the
 * host raises on its own, such as a command-line open or a recovery notice, carry a null id.
 * _currentProjectPath is the shared state: opening or saving sets it, and a later plain save
 * reuses it.
 */
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Pelmeno.SiteForge.Models;

namespace Pelmeno.SiteForge.Services;

public sealed class BridgeService
{
    /// <summary>
    /// Shell API version. A request passes ValidateApiVersion only with the same major number and a
    /// version no higher than this one.
    /// </summary>
    public const string ApiVersion = "1.0";
    /// <summary>
    /// Used only for outgoing replies, so their property names are camelCase; incoming requests are
    /// read with case-insensitive names instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// 209,715,200 bytes, checked against the file length before a project is read into memory.
    /// </summary>
    private const long MaximumProjectBytes = 200L * 1024L * 1024L;
    /// <summary>
    /// 157,286,400 bytes. Base64 encoding for the reply grows this by four thirds, to 209,715,200
    /// characters.
    /// </summary>
    private const long MaximumSourceBytes = 150L * 1024L * 1024L;

    private readonly CoreWebView2 _webView;
    private readonly PortablePaths _paths;
    private readonly AppManifest _manifest;
    private readonly string _runtimeVersion;
    private readonly LogService _log;
    private readonly RecoveryService _recovery;
    private readonly FileDialogService _dialogs;
    private readonly Func<BridgeRequest, Task> _onApplicationReady;
    /// <summary>
    /// Full path of the project last opened or saved, or null until then. A plain save writes here
    /// without a dialog only when the path has a native extension.
    /// </summary>
    private string? _currentProjectPath;

    public BridgeService(CoreWebView2 webView, PortablePaths paths, AppManifest manifest, string runtimeVersion, LogService log, RecoveryService recovery, Func<BridgeRequest, Task> onApplicationReady)
    {
        _webView = webView;
        _paths = paths;
        _manifest = manifest;
        _runtimeVersion = runtimeVersion;
        _log = log;
        _recovery = recovery;
        _onApplicationReady = onApplicationReady;
        _dialogs = new FileDialogService(paths);
    }

    /// <summary>
    /// Parses one raw message, checks it and runs its command, and lets no exception escape. A
    /// failure at any step is logged and answered with a host-error event, whose RequestId is null
    /// if the JSON never parsed into a request.
    /// </summary>
    public async Task HandleAsync(string rawJson)
    {
        BridgeRequest? request = null;
        try
        {
            request = JsonSerializer.Deserialize<BridgeRequest>(rawJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // RequestId and Command are both required; without RequestId the reply would carry no
            // id to pair it with its call.
            if (request is null || string.IsNullOrWhiteSpace(request.RequestId) || string.IsNullOrWhiteSpace(request.Command))
            {
                throw new InvalidDataException("The bridge request is incomplete.");
            }

            ValidateApiVersion(request.ApiVersion);
            await DispatchAsync(request);
        }
        catch (Exception ex)
        {
            await _log.ErrorAsync($"Bridge command '{request?.Command ?? "unknown"}' failed: {ex}");
            Post(new BridgeResponse
            {
                RequestId = request?.RequestId,
                Event = "host-error",
                Success = false,
                Error = new BridgeError { Code = "host-command-failed", Message = ex.Message }
            });
        }
    }

    /// <summary>
    /// Opens a project given on the command line without a dialog. There is no request to answer,
    /// so both outcomes are sent as unsolicited events. A failure sends success false with code
    /// command-line-open-failed and leaves _currentProjectPath unchanged.
    /// </summary>
    public async Task OpenProjectFromPathAsync(string projectPath)
    {
        try
        {
            object payload = await ReadProjectAsync(projectPath);
            // Set only after the read and validation succeed, so a failed open keeps the earlier
            // path.
            _currentProjectPath = Path.GetFullPath(projectPath);
            PostUnsolicited("project-opened", payload);
            await _log.InfoAsync($"Opened command-line project: {_currentProjectPath}");
        }
        catch (Exception ex)
        {
            await _log.ErrorAsync($"Command-line project open failed: {ex}");
            PostUnsolicited("host-error", new { code = "command-line-open-failed", message = ex.Message }, false);
        }
    }

    /// <summary>
    /// Posts recovery-available only when the recovery service returns a payload; otherwise nothing
    /// is sent.
    /// </summary>
    public async Task NotifyRecoveryIfAvailableAsync()
    {
        RecoveryPayload? recovery = await _recovery.ReadRecoveryAsync();
        if (recovery is null)
        {
            return;
        }

        PostUnsolicited("recovery-available", new { contents = recovery.Contents, fileName = recovery.FileName, lastWriteTimeUtc = recovery.LastWriteTimeUtc });
    }

    /// <summary>
    /// Maps each command name to its handler. Every handler posts its own reply. An unknown name
    /// throws, which HandleAsync turns into a host-error reply.
    /// </summary>
    private async Task DispatchAsync(BridgeRequest request)
    {
        switch (request.Command)
        {
            case "app-ready":
                // The host callback is awaited before the acknowledgement, so the page gets shell
                // info only after that callback has finished.
                await _onApplicationReady(request);
                Respond(request, "app-ready-ack", ShellInfo());
                break;
            case "get-shell-info":
                Respond(request, "shell-info", ShellInfo());
                break;
            case "open-project":
                await OpenProjectAsync(request);
                break;
            case "save-project":
                await SaveProjectAsync(request, false);
                break;
            case "save-project-as":
                await SaveProjectAsync(request, true);
                break;
            case "import-source-image":
            // Both import commands share one handler. The file type comes from the extension of
            // the file the user picks, not from the command.
            case "import-source-pdf":
                await ImportSourcePlanAsync(request);
                break;
            case "export-png":
                await ExportPngAsync(request);
                break;
            case "export-svg":
                await ExportSvgAsync(request);
                break;
            case "write-recovery":
                await WriteRecoveryAsync(request);
                break;
            case "open-data-folder":
                // The path is wrapped in quotes so a directory containing spaces reaches explorer
                // as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_paths.DataDirectory}\"") { UseShellExecute = true });
                Respond(request, "data-folder-opened", new { path = _paths.DataDirectory });
                break;
            case "open-projects-folder":
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_paths.ProjectsDirectory}\"") { UseShellExecute = true });
                Respond(request, "projects-folder-opened", new { path = _paths.ProjectsDirectory });
                break;
            case "log-message":
                // A missing message is logged as a placeholder rather than rejected.
                await _log.InfoAsync($"HTML: {request.GetString("message") ?? "(empty message)"}");
                Respond(request, "message-logged");
                break;
            default:
                throw new InvalidDataException($"Unsupported desktop-host command: {request.Command}");
        }
    }

    /// <summary>
    /// Canceling the dialog is a normal reply rather than an error, and it leaves the current path
    /// alone.
    /// </summary>
    private async Task OpenProjectAsync(BridgeRequest request)
    {
        string? path = _dialogs.OpenProject();
        if (path is null)
        {
            Respond(request, "file-dialog-canceled");
            return;
        }

        object payload = await ReadProjectAsync(path);
        _currentProjectPath = Path.GetFullPath(path);
        Respond(request, "project-opened", payload);
        await _log.InfoAsync($"Project opened: {_currentProjectPath}");
    }

    /// <summary>
    /// Checks existence and size before reading, then validates the text as a project, so a bad
    /// file is rejected before any state changes. Returns an anonymous object holding the file name
    /// and the raw text.
    /// </summary>
    private async Task<object> ReadProjectAsync(string path)
    {
        FileInfo info = new(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("The selected project does not exist.", path);
        }

        if (info.Length > MaximumProjectBytes)
        {
            throw new InvalidDataException("The selected project exceeds the 200 MB desktop safety limit.");
        }

        string contents = await File.ReadAllTextAsync(path);
        ValidateProjectJson(contents);
        return new { fileName = info.Name, contents };
    }

    /// <summary>
    /// True only for the three current extensions, compared case-insensitively. A project opened
    /// from a legacy extension such as .json or .bcmap therefore gets the save dialog on its first
    /// save.
    /// </summary>
    private static bool IsNativeProjectPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string extension = Path.GetExtension(path);
        return string.Equals(extension, ".sfplan", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".sfsite", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".sfnet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Validates the contents before any dialog, so invalid data never prompts the user. Without
    /// forceSaveAs, the file is written straight to _currentProjectPath when the page reports a
    /// current file and that path is native. In every other case the dialog picks the target.
    /// </summary>
    private async Task SaveProjectAsync(BridgeRequest request, bool forceSaveAs)
    {
        string contents = RequirePayloadString(request, "contents");
        ValidateProjectJson(contents);
        string suggestedName = request.GetString("suggestedName") ?? "Floor Plan Project.sfplan";
        bool hasCurrentFile = request.GetBoolean("hasCurrentFile", false);
        // Example: after opening plan.sfplan, a save-project with hasCurrentFile true writes back
        // to it; after opening plan.json, the same request shows the dialog.
        string? targetPath = !forceSaveAs && hasCurrentFile && IsNativeProjectPath(_currentProjectPath)
            ? _currentProjectPath
            : null;

        targetPath ??= _dialogs.SaveProject(suggestedName);

        if (targetPath is null)
        {
            Respond(request, "file-dialog-canceled");
            return;
        }

        // The current path is updated only after the write returns, so a failed write leaves it
        // unchanged.
        await AtomicFile.WriteAllTextAsync(targetPath, contents);
        _currentProjectPath = Path.GetFullPath(targetPath);
        Respond(request, "project-saved", new { fileName = Path.GetFileName(_currentProjectPath) });
        await _log.InfoAsync($"Project saved: {_currentProjectPath}");
    }

    /// <summary>
    /// Reads the picked plan whole and returns it base64-encoded, with a MIME type derived from its
    /// extension. The size check comes before the read, so an oversized file is never loaded.
    /// </summary>
    private async Task ImportSourcePlanAsync(BridgeRequest request)
    {
        string? path = _dialogs.OpenSourcePlan();
        if (path is null)
        {
            Respond(request, "file-dialog-canceled");
            return;
        }

        FileInfo info = new(path);
        if (info.Length > MaximumSourceBytes)
        {
            throw new InvalidDataException("The selected source plan exceeds the 150 MB desktop safety limit.");
        }

        byte[] bytes = await File.ReadAllBytesAsync(path);
        Respond(request, "source-file-selected", new
        {
            fileName = info.Name,
            mimeType = GetMimeType(info.Extension),
            dataBase64 = Convert.ToBase64String(bytes)
        });
        await _log.InfoAsync($"Source plan imported: {info.Name}");
    }

    /// <summary>
    /// Expects a PNG data URL and decodes only the part after the first comma. Invalid base64 makes
    /// Convert throw, which HandleAsync reports.
    /// </summary>
    private async Task ExportPngAsync(BridgeRequest request)
    {
        string dataUrl = RequirePayloadString(request, "dataUrl");
        int commaIndex = dataUrl.IndexOf(',');
        if (commaIndex < 0 || !dataUrl.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The PNG export payload is invalid.");
        }

        // Example: in 'data:image/png;base64,iVBOR...' the comma sits at index 21, so decoding
        // starts at index 22.
        byte[] bytes = Convert.FromBase64String(dataUrl[(commaIndex + 1)..]);
        string fileName = request.GetString("suggestedName") ?? "SiteForge-Plan.png";
        string? path = _dialogs.SavePng(fileName);
        if (path is null)
        {
            Respond(request, "file-dialog-canceled");
            return;
        }

        await AtomicFile.WriteAllBytesAsync(path, bytes);
        Respond(request, "project-exported", new { fileName = Path.GetFileName(path), format = "png" });
        await _log.InfoAsync($"PNG exported: {path}");
    }

    /// <summary>
    /// Accepts the text only if it starts with '&lt;svg', in any case, once leading whitespace is
    /// trimmed.
    /// </summary>
    private async Task ExportSvgAsync(BridgeRequest request)
    {
        string svg = RequirePayloadString(request, "contents");
        if (!svg.TrimStart().StartsWith("<svg", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The SVG export payload is invalid.");
        }

        string fileName = request.GetString("suggestedName") ?? "SiteForge-Plan.svg";
        string? path = _dialogs.SaveSvg(fileName);
        if (path is null)
        {
            Respond(request, "file-dialog-canceled");
            return;
        }

        await AtomicFile.WriteAllTextAsync(path, svg);
        Respond(request, "project-exported", new { fileName = Path.GetFileName(path), format = "svg" });
        await _log.InfoAsync($"SVG exported: {path}");
    }

    /// <summary>
    /// Passes the page's autosave text to the recovery service, which checks for a JSON object
    /// before writing. A failure there surfaces as a host-error reply.
    /// </summary>
    private async Task WriteRecoveryAsync(BridgeRequest request)
    {
        string contents = RequirePayloadString(request, "contents");
        await _recovery.WriteAutosaveAsync(contents);
        Respond(request, "recovery-written");
    }

    /// <summary>
    /// Describes the host to the page. shellVersion comes from the assembly's informational version
    /// attribute, with a literal fallback when the attribute is absent. portableBaseWritable is
    /// false when the paths fell back to the user profile.
    /// </summary>
    private object ShellInfo() => new
    {
        shellVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.2",
        appVersion = _manifest.AppVersion,
        schemaVersion = _manifest.ProjectSchemaVersion,
        apiVersion = ApiVersion,
        runtimeVersion = _runtimeVersion,
        baseDirectory = _paths.AppDirectory,
        dataDirectory = _paths.DataDirectory,
        documentsDirectory = _paths.ProjectsDirectory,
        portableBaseWritable = !_paths.UsesProfileFallback,
        capabilities = new[] { "native-project-open", "native-project-save", "portable-project-library", "native-source-import", "native-png-export", "native-svg-export", "portable-recovery", "command-line-project-open" }
    };

    /// <summary>
    /// Turns a null result from GetString into an error that names the property.
    /// </summary>
    private static string RequirePayloadString(BridgeRequest request, string propertyName)
    {
        return request.GetString(propertyName) ?? throw new InvalidDataException($"Bridge payload property '{propertyName}' is required.");
    }

    /// <summary>
    /// A project must parse as JSON, have an object at its root and hold a floors array. Malformed
    /// text makes JsonDocument.Parse throw a JsonException before these checks. Example:
    /// {"floors":[]} passes, while {"floors":{}} and [] fail.
    /// </summary>
    private static void ValidateProjectJson(string contents)
    {
        using JsonDocument document = JsonDocument.Parse(contents);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The project file is not a JSON object.");
        }

        if (!document.RootElement.TryGetProperty("floors", out JsonElement floors) || floors.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("The project file does not contain a valid floors collection.");
        }
    }

    /// <summary>
    /// Lower-cases the extension, which includes its leading dot, so .PNG and .png both map to
    /// image/png. Anything unlisted becomes application/octet-stream.
    /// </summary>
    private static string GetMimeType(string extension) => extension.ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".bmp" => "image/bmp",
        ".webp" => "image/webp",
        ".tif" or ".tiff" => "image/tiff",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Example with ApiVersion 1.0: a request for 1.0 passes, 2.0 and 0.9 fail on the major number,
    /// and 1.1 fails for being newer than the shell. A string Version.Parse cannot read throws, and
    /// HandleAsync reports it.
    /// </summary>
    private static void ValidateApiVersion(string rawVersion)
    {
        Version requested = Version.Parse(rawVersion);
        Version supported = Version.Parse(ApiVersion);
        if (requested.Major != supported.Major || requested > supported)
        {
            throw new InvalidDataException($"Unsupported shell API {requested}; this shell provides {supported}.");
        }
    }

    /// <summary>
    /// Replies carry the request's RequestId so each one can be paired with its call.
    /// </summary>
    private void Respond(BridgeRequest request, string eventName, object? payload = null, bool success = true)
        => Post(new BridgeResponse { RequestId = request.RequestId, Event = eventName, Success = success, Payload = payload });

    /// <summary>
    /// Host-initiated events carry a null RequestId, which sets them apart from replies.
    /// </summary>
    private void PostUnsolicited(string eventName, object? payload = null, bool success = true)
        => Post(new BridgeResponse { RequestId = null, Event = eventName, Success = success, Payload = payload });

    private void Post(BridgeResponse response)
        => _webView.PostWebMessageAsJson(JsonSerializer.Serialize(response, JsonOptions));
}

using System.Text.Json;

namespace Pelmeno.SiteForge.Models;

/// <summary>
/// One message posted by the page: {"requestId", "apiVersion", "command", "payload"}.
/// </summary>
public sealed class BridgeRequest
{
    public string? RequestId { get; init; }
    public string? Command { get; init; }
    public string ApiVersion { get; init; } = string.Empty;
    public JsonElement Payload { get; init; }

    /// <summary>
    /// Null where the payload or the property is missing or null.
    /// </summary>
    public string? GetString(string name)
        => TryGetProperty(name, out JsonElement value) ? value.GetString() : null;

    public bool GetBoolean(string name, bool fallback)
        => TryGetProperty(name, out JsonElement value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : fallback;

    private bool TryGetProperty(string name, out JsonElement value)
    {
        value = default;
        return Payload.ValueKind == JsonValueKind.Object
            && Payload.TryGetProperty(name, out value)
            && value.ValueKind != JsonValueKind.Null;
    }
}

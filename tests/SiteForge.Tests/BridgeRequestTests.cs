/*
 * Deserializes page messages into BridgeRequest and checks how GetString and GetBoolean treat
 * present, null and absent payload values.
 */
using System.Text.Json;
using Pelmeno.SiteForge.Models;

namespace Pelmeno.SiteForge.Tests;

public sealed class BridgeRequestTests
{
    /// <summary>
    /// Lets the page's camelCase keys bind to the PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    [Fact]
    public void ReadsThePagesRequestAsTheBridgeDoes()
    {
        const string json = """{"requestId": "7", "apiVersion": "1.0", "command": "save-project", "payload": {"contents": "", "suggestedName": null, "hasCurrentFile": true}}""";

        BridgeRequest? request = JsonSerializer.Deserialize<BridgeRequest>(json, Options);

        Assert.Equal(("7", "1.0", "save-project"), (request?.RequestId, request?.ApiVersion, request?.Command));
        // An empty string stays empty, while a JSON null and an absent key both read as null.
        Assert.Equal("", request?.GetString("contents"));
        Assert.Null(request?.GetString("suggestedName"));
        Assert.Null(request?.GetString("missing"));
        Assert.True(request?.GetBoolean("hasCurrentFile", false));
        Assert.True(request?.GetBoolean("missing", true));
    }

    [Fact]
    public void ReadsNoPropertiesWhenThePayloadIsMissing()
    {
        // With no payload, Payload keeps its default kind, so every lookup fails and GetBoolean
        // returns its fallback.
        BridgeRequest? request = JsonSerializer.Deserialize<BridgeRequest>("""{"requestId": "8", "command": "get-shell-info"}""", Options);

        Assert.Null(request?.GetString("contents"));
        Assert.False(request?.GetBoolean("hasCurrentFile", false));
    }
}

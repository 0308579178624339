namespace Pelmeno.SiteForge.Models;

/// <summary>
/// One message posted to the page: the event for a request, or one the host starts itself.
/// </summary>
public sealed class BridgeResponse
{
    public string? RequestId { get; init; }
    public string Event { get; init; } = string.Empty;
    public bool Success { get; init; }
    public object? Payload { get; init; }
    public BridgeError? Error { get; init; }
}

public sealed class BridgeError
{
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

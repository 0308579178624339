namespace Pelmeno.SiteForge.Services;

/// <summary>
/// Recovery payload holding a file's contents, last write time and name.
/// </summary>
public sealed record RecoveryPayload(string Contents, DateTime LastWriteTimeUtc, string FileName);

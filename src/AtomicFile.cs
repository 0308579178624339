/*
 * Writes text or bytes by first writing a uniquely named hidden temp file in the target's folder,
 * then moving it over the target. An interrupted write leaves only the temp file, not a
 * half-written target, and a finally block removes any leftover temp. Both methods follow the same
 * steps.
 */
using System.IO;
using System.Text;

namespace Pelmeno.SiteForge.Services;

public static class AtomicFile
{
    public static async Task WriteAllTextAsync(string targetPath, string contents)
    {
        var folder = Path.GetDirectoryName(targetPath)
            ?? throw new InvalidOperationException("The target path has no parent directory.");
        // Missing parent folders are created, so callers need not prepare the path.
        Directory.CreateDirectory(folder);

        // For target "site.json" this gives ".site.json.<32 hex digits>.tmp". The temp stays in
        // the same folder so the move stays on one volume.
        var tempPath = Path.Combine(
            folder,
            $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            // UTF8Encoding(false) writes no byte-order mark.
            await File.WriteAllTextAsync(tempPath, contents, new UTF8Encoding(false));
            File.Move(tempPath, targetPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp is gone and nothing is deleted. On failure the temp
            // is removed and the exception still propagates.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    public static async Task WriteAllBytesAsync(string targetPath, byte[] contents)
    {
        var folder = Path.GetDirectoryName(targetPath)
            ?? throw new InvalidOperationException("The target path has no parent directory.");
        Directory.CreateDirectory(folder);

        var tempPath = Path.Combine(
            folder,
            $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            await File.WriteAllBytesAsync(tempPath, contents);
            File.Move(tempPath, targetPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }
}

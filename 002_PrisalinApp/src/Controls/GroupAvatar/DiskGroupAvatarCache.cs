/*
 * Keeps composed group avatar PNGs in a "group_avatar" folder under the current user's session
 * directory, one file per group named by the group id and a signature string. Write deletes the
 * group's existing files before saving, so ReadExact hits only when the signature matches, while
 * ReadAny returns whatever file is left for the group. Each I/O failure is logged to the console
 * and becomes a null result or a no-op, so callers treat errors the same as a cache miss.
 */
using Prisalin.Core.Data;
using System;
using System.IO;

namespace Prisalin.App.Controls.GroupAvatar;

internal sealed class DiskGroupAvatarCache
{
    /// <summary>
    /// Resolved and created again on each access; with no user directory, or a folder that can't be
    /// created, it is null, so reads return null and writes do nothing.
    /// </summary>
    private string? Dir
    {
        get
        {
            var root = SessionStorage.CurrentUserDir;
            if (string.IsNullOrEmpty(root)) return null;
            var dir = Path.Combine(root, "group_avatar");
            try
            {
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GroupAvatarDisk] create dir failed: {ex}");
                return null;
            }
        }
    }

    // File layout: "<groupId>_<signature>.png"
    private static string FileName(long groupId, string sig) =>
        $"{groupId}_{sig}.png";

    internal byte[]? ReadExact(long groupId, string sig)
    {
        var dir = Dir;
        if (dir == null) return null;
        var file = Path.Combine(dir, FileName(groupId, sig));
        if (!File.Exists(file)) return null;
        try
        {
            return File.ReadAllBytes(file);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GroupAvatarDisk] read failed: {file}: {ex}");
            return null;
        }
    }

    // Cached file for the group, regardless of signature.
    // Used as a display fallback when the member list hasn't been synced yet.
    internal byte[]? ReadAny(long groupId)
    {
        var dir = Dir;
        if (dir == null) return null;
        try
        {
            // The underscore in the pattern keeps group 1 ("1_*.png") from matching group 12's
            // files.
            var files = Directory.GetFiles(dir, $"{groupId}_*.png");
            if (files.Length == 0) return null;
            // Write keeps one file per group, so take the first match
            return File.ReadAllBytes(files[0]);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GroupAvatarDisk] readAny failed: group={groupId}: {ex}");
            return null;
        }
    }

    /// <summary>
    /// A stale file that can't be deleted is logged and left in place, and the new file is still
    /// written.
    /// </summary>
    internal void Write(long groupId, string sig, byte[] png)
    {
        var dir = Dir;
        if (dir == null) return;
        try
        {
            // Evict stale files for this group (other signatures) before writing new one
            foreach (var stale in Directory.GetFiles(dir, $"{groupId}_*.png"))
            {
                try { File.Delete(stale); }
                catch (Exception ex) { Console.WriteLine($"[GroupAvatarDisk] stale delete failed: {stale}: {ex}"); }
            }
            File.WriteAllBytes(Path.Combine(dir, FileName(groupId, sig)), png);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GroupAvatarDisk] write failed: group={groupId}: {ex}");
        }
    }
}

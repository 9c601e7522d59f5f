/*
 * Finds every existing cache folder under each account directory, then either totals its file
 * sizes or deletes it, each on a thread-pool task. Folders is the shared enumeration, so adding a
 * name to CacheFolders extends both the size and the clear.
 */
using Prisalin.Core;
using Prisalin.Core.Network.Models;

namespace Prisalin.App.Platform;

/// <summary>
/// Size and clearing of the on-disk image caches the app writes: the composed group avatars in
/// each account's folder (&lt;AppDataRoot&gt;/users/&lt;id&gt;/group_avatar, see DiskGroupAvatarCache).
/// </summary>
public static class ImageCacheManager
{
    private static readonly string[] CacheFolders = { "group_avatar" };

    public static Task<long> ComputeSizeAsync() => Task.Run(() =>
    {
        long total = 0;
        foreach (var dir in Folders())
            foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
                total += f.Length;
        return total;
    });

    public static Task ClearAsync() => Task.Run(() =>
    {
        foreach (var dir in Folders())
        {
            // Each folder is deleted whole. A failure is logged and the loop moves on to the next
            // account's folder.
            try { Directory.Delete(dir, recursive: true); }
            catch (Exception ex) { Console.WriteLine($"[ImageCacheManager] clear {dir} error: {ex.Message}"); }
        }
    });

    public static string FormatSize(long bytes) => FileContent.FormatSize(bytes);

    private static IEnumerable<string> Folders()
    {
        var users = Path.Combine(PrisalinServices.AppDataRoot, "users");
        // When there is no users directory nothing is yielded, so the size reports 0 and clear
        // does nothing.
        if (!Directory.Exists(users)) yield break;
        foreach (var user in Directory.EnumerateDirectories(users))
            foreach (var name in CacheFolders)
            {
                var dir = Path.Combine(user, name);
                if (Directory.Exists(dir)) yield return dir;
            }
    }
}

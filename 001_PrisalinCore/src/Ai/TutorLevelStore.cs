/*
 * Stores a single tutor level string in a text file under the user's local app data. Set writes
 * the value, or deletes the file when given null or empty. Get reads it back trimmed, and returns
 * null when the file is missing or blank. Both methods catch every exception and log it to the
 * console, so I/O failures never reach callers.
 */
namespace Prisalin.Core.Ai;

/// <summary>
/// AI 语言导师的水平偏好 — 全局唯一，
/// 所以文件里只存一个值即可，不需要 key/user binding。
/// null = 用户尚未选择。
/// </summary>
public static class TutorLevelStore
{
    /// <summary>
    /// This is recomputed on each access, so every Get or Set resolves the folder again.
    /// </summary>
    private static string FilePath
    {
        get
        {
            // The file sits under the per-user local app data folder, in a Prisalin subfolder.
            var dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var prisalinDir = System.IO.Path.Combine(dir, "Prisalin");
            return System.IO.Path.Combine(prisalinDir, "ai_tutor_level.txt");
        }
    }

    public static string? Get()
    {
        try
        {
            if (!System.IO.File.Exists(FilePath)) return null;
            var v = System.IO.File.ReadAllText(FilePath).Trim();
            return string.IsNullOrEmpty(v) ? null : v;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TutorLevelStore] get error: {ex}");
            return null;
        }
    }

    public static void Set(string? level)
    {
        try
        {
            // File.WriteAllText 不会建目录 — 首次写入时可能还没有 Prisalin/ 子目录，先创建一次。
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            // Clearing deletes the file rather than writing empty text.
            if (string.IsNullOrEmpty(level))
            {
                if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
            }
            else
            {
                System.IO.File.WriteAllText(FilePath, level);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TutorLevelStore] set error: {ex}");
        }
    }
}

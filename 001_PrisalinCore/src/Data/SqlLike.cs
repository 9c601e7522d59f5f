namespace Prisalin.Core.Data;

/// <summary>
/// SQLite LIKE escape —— 避免未转义的 %/_/\ 撑破语义。
/// </summary>
public static class SqlLike
{
    /// <summary>
    /// The backslash has to be escaped first. Otherwise the backslashes added for % and _ would be
    /// doubled. For example, a_b becomes a\_b. The query must declare ESCAPE '\' for this to take
    /// effect.
    /// </summary>
    public static string Escape(string raw) =>
        raw.Replace("\\", "\\\\")
           .Replace("%", "\\%")
           .Replace("_", "\\_");
}

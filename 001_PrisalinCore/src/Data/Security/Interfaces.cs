namespace Prisalin.Core.Data.Security;

/// <summary>
/// 安全 key/value 存储 — 用于敏感数据（token、密码等）
/// </summary>
public interface ISecureStore
{
    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    string? Get(string key);
    void Set(string key, string value);
    void Remove(string key);
}

/// <summary>
/// 普通 key/value 存储 — Cache 层用 SQLite 是另一套，这里只放配置类数据
/// </summary>
public interface ISettingsStore
{
    string? GetString(string key);
    void SetString(string key, string value);

    /// <summary>
    /// The default values are returned when the key is missing.
    /// </summary>
    long GetLong(string key, long defaultValue = 0);
    void SetLong(string key, long value);

    bool GetBool(string key, bool defaultValue = false);
    void SetBool(string key, bool value);

    /// <summary>
    /// Removes a key of any of the three kinds; they share one key space.
    /// </summary>
    void Remove(string key);
}

/*
 * Keeps the current per-user storage directory under the app data root. It switches between a
 * folder named after the user id and a shared anonymous folder, creating the folder on each
 * switch. Every switch runs under one lock so the directory and user id change together.
 */
using System;
using System.IO;

namespace Prisalin.Core.Data;

/// <summary>
/// 会话级可写存储路径 —— 按用户分目录。
///
/// - users/{userId}/：已登录用户的独立库目录
/// - users/_anon/   ：未登录时的兜底目录
///
/// 目录都位于 AppDataRoot 下，切换时会确保目录存在。
/// </summary>
public static class SessionStorage
{
    private const string AnonId = "_anon";

    private static readonly object _gate = new();

    public static string CurrentUserDir { get; private set; } = "";
    public static long? CurrentUserId { get; private set; }

    /// <summary>登录前缺乏 selfId → 落匿名库。</summary>
    public static void Bootstrap()
    {
        lock (_gate) SetDir(AnonId, null);
    }

    /// <summary>把会话切到指定用户的独立库目录，并确保目录存在。</summary>
    public static void Activate(long userId)
    {
        lock (_gate)
        {
            // Activating the current user again returns early without touching the folder;
            // Deactivate has no such check.
            if (CurrentUserId == userId) return;
            SetDir(userId.ToString(), userId);
            Console.WriteLine($"[SessionStorage] 激活账号 {userId} → {CurrentUserDir}");
        }
    }

    /// <summary>登出：切回匿名库。</summary>
    public static void Deactivate()
    {
        lock (_gate)
        {
            SetDir(AnonId, null);
            Console.WriteLine("[SessionStorage] 切回匿名库");
        }
    }

    private static void SetDir(string idSegment, long? userId)
    {
        var dir = Path.Combine(PrisalinServices.AppDataRoot, "users", idSegment);
        // CreateDirectory succeeds when the folder already exists, so repeated switches are
        // harmless.
        Directory.CreateDirectory(dir);
        CurrentUserDir = dir;
        CurrentUserId = userId;
    }
}

/*
 * Keeps an in-process set of assistant user ids and a map from those ids to their kind strings,
 * both filled from the backend assistant list. EnsureLoadedAsync fetches the list once under a
 * one-slot semaphore and passes it to Ingest, which builds fresh collections and then swaps them
 * in. Readers copy each volatile field into a local first, so a concurrent Ingest or Clear cannot
 * change the collection between the null check and the lookup. Clear sets both fields back to
 * null, and the next EnsureLoadedAsync then fetches again.
 */
using System;
using System.Collections.Generic;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Ai
{
    /// <summary>
    /// AI 助手（机器人）用户集合缓存。对应 iOS AIAssistantRegistry.swift。
    ///
    /// 来源是后端 AI 助手列表接口。缺数据时宁可漏识别一两个，也不能误判——所以
    /// <see cref="HasData"/> 为 false(或查不到 userId) 时调用方应回退服务端 type/userType。
    /// 进程内缓存。
    /// </summary>
    public static class AiAssistantRegistry
    {
        /// <summary>
        /// Null means "not loaded". HasData and both checks in EnsureLoadedAsync test this field,
        /// not _kinds.
        /// </summary>
        private static volatile HashSet<long> _ids;
        private static volatile Dictionary<long, string> _kinds;

        public static bool HasData => _ids != null;

        /// <summary>缺数据时返回 false => 调用方必须回退服务端 type/userType。</summary>
        public static bool IsAssistant(long userId)
        {
            var ids = _ids;
            return ids != null && ids.Contains(userId);
        }

        public static string KindOf(long userId)
        {
            var map = _kinds;
            // Returns null in three cases: nothing is loaded, the user is not listed, or that
            // assistant arrived with an empty kind.
            return map != null && map.TryGetValue(userId, out string k) ? k : null;
        }

        public static void Ingest(IEnumerable<AIAssistant> assistants)
        {
            var ids = new HashSet<long>();
            var kinds = new Dictionary<long, string>();
            foreach (var a in assistants)
            {
                // Ids of zero or below are dropped, so they never count as assistants.
                if (a.userId <= 0) continue;
                ids.Add(a.userId);
                if (!string.IsNullOrEmpty(a.kind)) kinds[a.userId] = a.kind;
            }
            // Both collections are fully built before they are assigned, so a reader never sees a
            // half-filled set.
            _ids = ids;
            _kinds = kinds;
        }

        /// <summary>仅首次触发；已加载则直接返回。失败保持未加载态（下次再试）。</summary>
        public static async System.Threading.Tasks.Task EnsureLoadedAsync()
        {
            // This unlocked fast path avoids the semaphore once data exists. A failed fetch leaves
            // _ids null, so the next call tries again.
            if (_ids != null) return;
            await _loadLock.WaitAsync();
            try
            {
                if (_ids != null) return;          // 等锁期间已被别人加载
                var list = await AiAssistantApi.FetchAIAssistantsAsync(ApiClient.Shared);
                Ingest(list);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AiAssistantRegistry] ensure load error: {ex}");
            }
            finally { _loadLock.Release(); }
        }

        public static void Clear()
        {
            _ids = null;
            _kinds = null;
        }

        private static readonly System.Threading.SemaphoreSlim _loadLock = new(1, 1);
    }
}

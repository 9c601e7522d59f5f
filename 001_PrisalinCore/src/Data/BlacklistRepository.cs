using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prisalin.Core.Network;
namespace Prisalin.Core.Data
{
    /// <summary>
    /// 屏蔽黑名单本地缓存（权威来源 = backend BlacklistData 表）。
    /// 职责：
    ///   1) 维护「被屏蔽者 userid」集合（O(1) isBlocked 判定）。
    ///   2) 启动 / 登录后由 UI 壳一次性 SyncAsync 拉服务端权威集合。
    ///   3) Add/Remove 先调服务端再落本地（失败抛出由 UI toast）。
    ///   4) 丢会话时须 Clear（由会话生命周期触发）。
    /// </summary>
    public sealed class BlacklistRepository
    {
        /// <summary>
        /// Process-wide singleton; every member that touches _ids or _syncing takes _gate.
        /// </summary>
        public static readonly BlacklistRepository Shared = new BlacklistRepository();
        readonly ApiClient _api = ApiClient.Shared;
        readonly object _gate = new object();
        /// <summary>已屏蔽者 userid（O(1) 拦截判定）。</summary>
        readonly HashSet<long> _ids = new HashSet<long>();
        /// <summary>去重旗标 · 并发调用时只飞一次。</summary>
        bool _syncing;

        BlacklistRepository() { }

        /// <summary>屏蔽集合变化后触发 · 供列表页刷新 UI。</summary>
        public event Action Changed;

        /// <summary>当前屏蔽集合快照（已屏蔽者 userid）· 供 UI 列表展示。</summary>
        public IReadOnlyCollection<long> Ids
        {
            // Returns a copy taken under the lock, so callers can enumerate it while the set
            // changes.
            get { lock (_gate) return new HashSet<long>(_ids); }
        }

        /// <summary>O(1) 判定 userid 是否在屏蔽集合。</summary>
        public bool IsBlocked(long userId)
        {
            lock (_gate) return _ids.Contains(userId);
        }

        /// <summary>登录后 / 启动时拉服务端黑名单并覆盖本地缓存。
        /// 并发保护：_syncing 旗标（同步进行中时直接返回 false）。
        /// 成功后 Raise Changed 让列表页刷新。
        /// </summary>
        public async Task<bool> SyncAsync()
        {
            lock (_gate)
            {
                // A call made while a sync is in flight returns false right away and does not wait
                // for that sync.
                if (_syncing) return false;
                _syncing = true;
            }
            try
            {
                // Runs outside the lock so a slow request never blocks IsBlocked or the other
                // readers.
                var ids = await FriendApi.ListBlacklistIdsAsync(_api);
                lock (_gate)
                {
                    // Replaces the whole set, so ids removed on the server also leave the cache.
                    _ids.Clear();
                    foreach (var id in ids) _ids.Add(id);
                }
                // Raised outside the lock, so handlers may call back into this class without
                // deadlocking.
                Changed?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                // 失败时本地缓存保持上一次值 · 返回 false。
                Console.WriteLine($"[BlacklistRepository.Sync] {ex}");
                return false;
            }
            finally
            {
                lock (_gate)
                {
                    // Reset in finally so that a failed sync does not block later syncs.
                    _syncing = false;
                }
            }
        }

        /// <summary>新增屏蔽（先调服务端 · 成功后更新本地集合）。
        /// 失败抛出让调用方自行 toast · 本地缓存在服务端失败时不更新。
        /// </summary>
        public async Task AddAsync(long userId)
        {
            await FriendApi.AddToBlacklistAsync(_api, userId);
            // Adding an id that is already present changes nothing, but Changed is still raised.
            lock (_gate) _ids.Add(userId);
            Changed?.Invoke();
        }

        /// <summary>取消屏蔽（先调服务端 · 成功后移除本地集合）。
        /// 失败抛出让调用方自行 toast · 本地缓存在服务端失败时不更新。
        /// </summary>
        public async Task RemoveAsync(long userId)
        {
            await FriendApi.RemoveFromBlacklistAsync(_api, userId);
            lock (_gate) _ids.Remove(userId);
            Changed?.Invoke();
        }

        /// <summary>退出登录清空本地缓存。
        /// 黑名单权威来自服务端（本地仅缓存）· 切换账号时须清再 sync。
        /// </summary>
        public void Clear()
        {
            lock (_gate) _ids.Clear();
            // Changed is raised even when the set was already empty.
            Changed?.Invoke();
        }
    }
}

using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Data;

/// <summary>
/// 分享口令添加好友请求仓库.
///
/// The request list is re-fetched after every apply, approve, reject and
/// recall; the list endpoint both syncs and returns the current requests.
/// </summary>
public sealed class FriendRequestRepository
{
    public static readonly FriendRequestRepository Shared = new();

    private readonly ApiClient _api = ApiClient.Shared;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Protected by _gate. It lets a second SyncAsync return false at once instead of queueing
    /// behind the first.
    /// </summary>
    private bool _syncing;

    private List<FriendRequestVo> _current = new();

    private FriendRequestRepository() { }

    /// <summary>Raised after every state/list change (sync, clear).</summary>
    public event Action? Changed;

    /// <summary>
    /// Raised after an approve — the new relationship invalidates the cached
    /// friend list, so subscribers should force-refresh it.
    /// </summary>
    public event Action? FriendsShouldRefresh;

    /// <summary>Current in-memory request list.</summary>
    public List<FriendRequestVo> Current
    {
        get
        {
            // This blocks the calling thread until the gate is free, and it returns a copy so
            // callers never see _current change afterward.
            _gate.Wait();
            try { return new List<FriendRequestVo>(_current); }
            finally { _gate.Release(); }
        }
    }

    /// <summary>Cached requests. In-memory here.</summary>
    public async Task<List<FriendRequestVo>> LoadRequestsAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try { return new List<FriendRequestVo>(_current); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Sync + return the fresh server list in one round-trip.
    /// Guarded so repeat calls return false while one is in flight.
    /// </summary>
    public async Task<bool> SyncAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        if (_syncing)
        {
            // The gate is released before returning; _syncing marks the sync as busy, so the
            // network call itself runs outside the lock.
            _gate.Release();
            return false;
        }
        _syncing = true;
        _gate.Release();

        try
        {
            var list = await FriendApi.ListFriendRequestsAsync(_api).ConfigureAwait(false);
            await _gate.WaitAsync().ConfigureAwait(false);
            // A null response is stored as an empty list, so _current is never null.
            try { _current = list ?? new List<FriendRequestVo>(); }
            finally { _gate.Release(); }
            // Raised outside the gate, so a handler that reads Current does not deadlock.
            Changed?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRequestRepository.SyncAsync] {ex}");
            return false;
        }
        finally
        {
            // Runs on both success and failure, so a failed fetch never leaves later syncs
            // permanently refused.
            await _gate.WaitAsync().ConfigureAwait(false);
            _syncing = false;
            _gate.Release();
        }
    }

    /// <summary>Apply to add a friend: POST then sync.</summary>
    public async Task<bool> ApplyAsync(long friendId, string? remark = null, int source = 1)
    {
        try
        {
            await FriendApi.ApplyFriendRequestAsync(_api,
                new FriendRequestApplyRequest { source = source, friendId = friendId, remark = remark })
                .ConfigureAwait(false);
            // The result of the sync is ignored. If a sync is already running, this call returns
            // false without fetching, so the list may not yet reflect the request.
            await SyncAsync().ConfigureAwait(false);
            // The other side may need no approval, so the friend list can already hold them.
            FriendsShouldRefresh?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRequestRepository.ApplyAsync] {ex}");
            return false;
        }
    }

    /// <summary>
    /// Accept an incoming friend request: accept, refresh local request state,
    /// then signal that the friend list should be refreshed.
    /// </summary>
    public async Task<bool> ApproveAsync(long id)
    {
        try
        {
            await FriendApi.ApproveFriendRequestAsync(_api, id).ConfigureAwait(false);
            await SyncAsync().ConfigureAwait(false);
            // Raised only after a successful approve. If the approve call throws, subscribers are
            // not told to refresh.
            FriendsShouldRefresh?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRequestRepository.ApproveAsync] {ex}");
            return false;
        }
    }

    public async Task<bool> RejectAsync(long id)
    {
        try
        {
            await FriendApi.RejectFriendRequestAsync(_api, id).ConfigureAwait(false);
            await SyncAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRequestRepository.RejectAsync] {ex}");
            return false;
        }
    }

    public async Task<bool> RecallAsync(long id)
    {
        try
        {
            await FriendApi.RecallFriendRequestAsync(_api, id).ConfigureAwait(false);
            await SyncAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRequestRepository.RecallAsync] {ex}");
            return false;
        }
    }

    /// <summary>
    /// Drop the in-memory list and notify (logout cleanup).
    /// </summary>
    public void Clear()
    {
        _gate.Wait();
        try { _current = new List<FriendRequestVo>(); }
        finally { _gate.Release(); }
        Changed?.Invoke();
    }
}

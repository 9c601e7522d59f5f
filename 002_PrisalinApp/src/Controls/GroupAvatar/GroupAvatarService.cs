using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Prisalin.App.Controls.GroupAvatar;

/// <summary>
/// Loads, renders and caches group avatars.
/// </summary>
public sealed class GroupAvatarService
{
    private const int RenderPx = 192;   // square side for the rendered grid image
    private const int MaxMembers = 9;

    public static readonly GroupAvatarService Shared = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // UI-thread dispatcher (captured on first use)
    private DispatcherQueue? _uiQueue;

    // key = "{groupId}:{signature}" → rendered ImageSource
    private readonly ConcurrentDictionary<string, ImageSource> _mem = new();
    /// <summary>
    /// Group to the key it last resolved to, so Peek can answer without recomputing the signature.
    /// </summary>
    private readonly ConcurrentDictionary<long, string> _lastKey = new();
    /// <summary>
    /// One running load per group; the entry is removed when the task completes, so later calls
    /// start again.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task<ImageSource?>> _inFlight = new();
    private readonly DiskGroupAvatarCache _disk = new();

    private GroupAvatarService() { }

    /// <summary>Synchronous in-memory hit for the last key used for this group.</summary>
    public ImageSource? Peek(long groupId)
    {
        if (_lastKey.TryGetValue(groupId, out var key) && _mem.TryGetValue(key, out var img))
            return img;
        return null;
    }

    /// <summary>Fire-and-forget prefetch for a list of groups (call at login).</summary>
    public void Prefetch(IEnumerable<long> groupIds)
    {
        foreach (var groupId in groupIds)
        {
            if (Peek(groupId) is null)
                _ = LoadAsync(groupId);
        }
    }

    /// <summary>
    /// Load (or compose) the group avatar ImageSource. Must be called on the UI thread
    /// to set up the dispatcher. Safe to call multiple times; concurrent for same group
    /// coalesces into a single composition.
    /// </summary>
    public Task<ImageSource?> LoadAsync(long groupId)
    {
        // Capture the current dispatcher (UI thread) for decode + render on the right thread
        _uiQueue ??= DispatcherQueue.GetForCurrentThread();

        return _inFlight.GetOrAdd(groupId, gid =>
        {
            var t = LoadCoreAsync(gid);
            // The removal runs after completion whatever the outcome; a caller arriving after it
            // starts a new load.
            t.ContinueWith(_ => _inFlight.TryRemove(gid, out _), TaskScheduler.Default);
            return t;
        });
    }

    private async Task<ImageSource?> LoadCoreAsync(long groupId)
    {
        try
        {
            // 1. Build the avatar key + composed bytes
            var result = await ComputeAsync(groupId);
            if (result is null) return null;

            var (key, bytes) = result.Value;

            // 2. Memory hit
            if (_mem.TryGetValue(key, out var cached))
            {
                _lastKey[groupId] = key;
                return cached;
            }

            // 3. Decode PNG bytes → ImageSource on UI thread
            if (bytes is null) return null;
            var src = await DecodeOnUiAsync(bytes);
            if (src is not null)
            {
                _mem[key] = src;
                _lastKey[groupId] = key;
            }
            return src;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GroupAvatar] load failed group={groupId}: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Returns (key, bytes).
    /// bytes == null means key already in memory (caller should just return cached).
    /// </summary>
    private async Task<(string key, byte[]? bytes)?> ComputeAsync(long groupId)
    {
        var selfId = TokenStore.Shared.UserId();
        // Without a logged-in user there is no member data and no per-user disk cache.
        if (selfId == null) return null;

        // Load members from local DB; if empty, sync from network and retry
        var members = await ChatRepository.Shared.LoadGroupMembersAsync(selfId.Value, groupId);
        if (members.Count == 0)
        {
            // A sync that still leaves the list empty falls through to the disk fallback below.
            await ChatRepository.Shared.SyncGroupMembersAsync(groupId);
            members = await ChatRepository.Shared.LoadGroupMembersAsync(selfId.Value, groupId);
        }

        // Fallback: no members — show latest cached PNG so the group isn't blank
        if (members.Count == 0)
        {
            var fallback = _disk.ReadAny(groupId);
            // The "disk" key is cached like a real signature, so it stays in memory until members
            // appear and produce a new key.
            if (fallback is not null) return ($"{groupId}:disk", fallback);
            return null;
        }

        // Only the first nine members count toward both the picture and the signature, so changes
        // past the ninth member do not trigger a rebuild.
        var cap = members.Count > MaxMembers ? members.GetRange(0, MaxMembers) : members;
        var sig = Signature(cap);
        var key = $"{groupId}:{sig}";

        // bytes is null here because the caller reads the image from memory.
        if (_mem.ContainsKey(key)) return (key, null);

        var disk = _disk.ReadExact(groupId, sig);
        if (disk is not null) return (key, disk);

        var composed = await ComposeGridAsync(cap);
        // Only successful compositions are written, which replaces older files for the group.
        if (composed is not null) _disk.Write(groupId, sig, composed);
        return composed is not null ? (key, composed) : null;
    }

    /// <summary>
    /// Download and decode one member's avatar. Uses the thumbnail, else the full image url.
    /// </summary>
    private static async Task<SKBitmap?> DecodeMemberAsync(GroupMemberRecord m)
    {
        var url = !string.IsNullOrEmpty(m.headImageThumb) ? m.headImageThumb : m.headImage;
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            // Member images are downloaded every time they are composed; failures and timeouts (15
            // s) give a blank tile that shows the member's initial instead.
            var bytes = await Http.GetByteArrayAsync(url);
            return SKBitmap.Decode(bytes);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GroupAvatar] member img failed {url}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Decode members in parallel → SkiaSharp bitmaps → render grid on background thread.
    /// </summary>
    private static async Task<byte[]?> ComposeGridAsync(List<GroupMemberRecord> members)
    {
        // Results come back in member order, so bitmaps[i] matches members[i].
        var bitmaps = await Task.WhenAll(members.Select(DecodeMemberAsync));
        try
        {
            return await Task.Run(() =>
            {
                var tiles = new List<GroupGridAvatar.Tile>(members.Count);
                for (int i = 0; i < members.Count; i++)
                    tiles.Add(new GroupGridAvatar.Tile(MemberName(members[i]), bitmaps[i]));

                return GroupGridAvatar.Compose(tiles, RenderPx);
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GroupAvatar] compose failed: {ex}");
            return null;
        }
        finally
        {
            // Dispose SKBitmaps after compose
            foreach (var bmp in bitmaps)
                bmp?.Dispose();
        }
    }

    /// <summary>Decode PNG bytes into a BitmapImage on the UI dispatcher.</summary>
    private Task<ImageSource?> DecodeOnUiAsync(byte[] png)
    {
        var tcs = new TaskCompletionSource<ImageSource?>();
        var queue = _uiQueue;
        if (queue == null)
        {
            tcs.SetResult(null);
            return tcs.Task;
        }

        // BitmapImage must be created and set on the UI thread, so decoding is marshalled through
        // the captured queue.
        var ok = queue.TryEnqueue(async () =>
        {
            try
            {
                // BitmapImage decodes the PNG bytes.
                var bitmap = new BitmapImage();
                using var ms = new InMemoryRandomAccessStream();
                await ms.WriteAsync(png.AsBuffer());
                ms.Seek(0);
                await bitmap.SetSourceAsync(ms);
                tcs.TrySetResult(bitmap);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GroupAvatar] decode failed: {ex}");
                tcs.TrySetResult(null);
            }
        });
        // Without this, a destroyed dispatcher leaves the caller awaiting forever.
        if (!ok) tcs.TrySetResult(null);

        return tcs.Task;
    }

    // --- Helpers ---

    private static string MemberName(GroupMemberRecord m) =>
        !string.IsNullOrEmpty(m.remarkNickName) ? m.remarkNickName! : (m.showNickName ?? "");

    private static string Signature(IReadOnlyList<GroupMemberRecord> members)
    {
        var sb = new StringBuilder();
        foreach (var m in members)
        {
            // The signature covers each member's ID and avatar URL in order, so a renamed member
            // whose photo is missing keeps the same key and the old initial.
            var url = !string.IsNullOrEmpty(m.headImageThumb) ? m.headImageThumb : m.headImage;
            sb.Append(m.userId).Append('=').Append(url ?? "").Append(';');
        }
        return StableHash(sb.ToString());
    }

    // FNV-1a 32-bit, hex
    private static string StableHash(string s)
    {
        // FNV-1a over UTF-16 units gives 8 hex characters, stable across processes, unlike
        // string.GetHashCode.
        uint hash = 2166136261;
        foreach (char c in s)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return hash.ToString("x8");
    }
}

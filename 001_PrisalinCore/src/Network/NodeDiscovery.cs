/*
 * Chooses the WebSocket endpoint for a connection and keeps upload and WhatsApp base URLs in
 * AppConfig in step with it. BestWssAsync checks, in order: the in-memory cache, the copy
 * persisted in PrisalinServices.Settings, a live GET node/discover, and finally a region-based
 * guess. A fresh remote result is stored in both caches and its addresses are applied. Reading a
 * still-valid persisted copy also fills the memory cache and re-applies its addresses. Cache state
 * is guarded by _gate, while the network fetch runs outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

using Prisalin.Core;
using Prisalin.Core.Network;

namespace Prisalin.Core.Network;

/// <summary>
/// 节点发现：启动时调 <c>GET node/discover</c> 获取本节点 WS/API/上传/WhatsApp 地址，缓存 24h；
/// 远程获取失败时按区域本地推断节点。
/// 线程安全：共享 Shared 单例，缓存访问加锁。
/// </summary>
public sealed class NodeDiscovery
{
    /// <summary>共享发现器</summary>
    public static readonly NodeDiscovery Shared = new();

    /// <summary>
    /// The TTL is compared in seconds (86400); an entry cached at t expires once now - t reaches
    /// 86400.
    /// </summary>
    private static readonly TimeSpan CacheTTL = TimeSpan.FromHours(24);
    /// <summary>
    /// This is the Settings key for the serialized DiscoveredNode; InvalidateCache removes it as
    /// well as the memory copy.
    /// </summary>
    private const string CacheKey = "prisalin.node.discovery.v1";

    /// <summary>远程 discover 响应（camelCase）。</summary>
    private sealed class RemoteResponse
    {
        public string wsUrl { get; set; } = "";
        public string apiUrl { get; set; } = "";
        public string? uploadUrl { get; set; }
        public string? whatsappUrl { get; set; }
        public string node { get; set; } = "";
        public List<FallbackNode>? fallbackNodes { get; set; }

        public sealed class FallbackNode
        {
            public string wsUrl { get; set; } = "";
        }
    }

    /// <summary>发现结果快照（缓存条目）。</summary>
    public sealed class DiscoveredNode
    {
        public string wss { get; set; } = "";
        public string api { get; set; } = "";
        public string upload { get; set; } = "";
        public string whatsapp { get; set; } = "";
        public string nodeName { get; set; } = "";
        /// <summary>备选 WS 地址（主机与主节点不同）</summary>
        public List<string> fallbacks { get; set; } = new();
        public long cachedAtUnix { get; set; }
    }

    private readonly object _gate = new();
    private DiscoveredNode? _memCache;
    /// <summary>
    /// This client is separate from ApiClient and uses a 6-second timeout, so a hung discover call
    /// gives up and falls through to LocalInfer.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(6) };
    private NodeDiscovery() { }

    /// <summary>
    /// 返回本次连接应使用的 WS 地址。
    /// ① 缓存未过期 → 直接返回；
    /// ② 否则请求 <c>GET node/discover</c> 获取主节点 + 备选；
    /// ③ 仍失败 → 本地推断节点。
    /// </summary>
    public async Task<Uri> BestWssAsync()
    {
        var cached = ValidCache();
        // A cache hit makes no network request and does not re-apply addresses in the memory
        // branch, because they were applied when that entry was stored or loaded.
        if (cached != null) return new Uri(cached.wss);

        try
        {
            // The fetch is outside the lock, so concurrent callers with no cache may each fetch;
            // the last Persist wins.
            var fresh = await FetchRemoteAsync();
            Persist(fresh);
            return new Uri(fresh.wss);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NodeDiscovery] 远程获取失败: {ex}，使用本地推断");
            // The inferred address is not cached, so the next call tries the remote endpoint
            // again.
            return LocalInfer();
        }
    }

    /// <summary>
    /// 清除节点缓存。
    /// </summary>
    public void InvalidateCache()
    {
        lock (_gate)
        {
            _memCache = null;
            PrisalinServices.Settings.Remove(CacheKey);
        }
        Console.WriteLine("[NodeDiscovery] 缓存已清除，下次连接将重新发现节点");
    }

    private DiscoveredNode? ValidCache()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // For example, cachedAtUnix 1000 and now 87399 gives 86399 < 86400, which is still
            // valid; at 87400 the entry is stale and the persisted copy is checked next.
            if (_memCache != null && now - _memCache.cachedAtUnix < CacheTTL.TotalSeconds)
                return _memCache;

            var raw = PrisalinServices.Settings.GetString(CacheKey);
            if (raw == null) return null;
            DiscoveredNode? deserialized;
            try { deserialized = JsonSerializer.Deserialize<DiscoveredNode>(raw); }
            catch (Exception ex)
            {
                Console.WriteLine($"[NodeDiscovery] 缓存解析失败: {ex}");
                return null;
            }
            // A stale persisted entry returns null but stays in Settings; it is overwritten by the
            // next successful Persist.
            if (deserialized == null || now - deserialized.cachedAtUnix >= CacheTTL.TotalSeconds)
                return null;
            _memCache = deserialized;
            // Loading from Settings re-applies the upload and WhatsApp URLs so that AppConfig
            // matches the cached node after a restart.
            ApplyAddresses(deserialized);
            return deserialized;
        }
    }

    private async Task<DiscoveredNode> FetchRemoteAsync()
    {
        // Discovery is resolved against AppConfig.ApiBaseURL, so it depends on the configured base
        // API address, not on a previously discovered one.
        var url = new Uri(AppConfig.ApiBaseURL, "node/discover");
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Accept.ParseAdd("application/json");
        var resp = await _http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
        var bytes = await resp.Content.ReadAsByteArrayAsync();
        var remote = JsonSerializer.Deserialize<RemoteResponse>(bytes)
            ?? throw new InvalidOperationException("node/discover 解析为空");

        // Missing uploadUrl or whatsappUrl falls back to the current AppConfig values, so
        // ApplyAddresses later writes those same values back.
        var upload = remote.uploadUrl ?? AppConfig.UploadBaseURL.ToString();
        var whatsapp = remote.whatsappUrl ?? AppConfig.WhatsAppBaseURL.ToString();
        // new Uri throws on a malformed wsUrl or fallback URL, and that exception reaches
        // BestWssAsync, which then uses LocalInfer.
        var wssHost = new Uri(remote.wsUrl).Host;
        // Fallbacks on the same host as the primary are dropped; for example, with a primary on
        // host A, entries on hosts A, B and C become just B and C.
        var fallbacks = (remote.fallbackNodes ?? new List<RemoteResponse.FallbackNode>())
            .Select(f => f.wsUrl)
            .Where(u => new Uri(u).Host != wssHost)
            .ToList();

        var node = new DiscoveredNode
        {
            wss = remote.wsUrl,
            api = remote.apiUrl,
            upload = upload,
            whatsapp = whatsapp,
            nodeName = remote.node,
            fallbacks = fallbacks,
            cachedAtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        Console.WriteLine($"[NodeDiscovery] 已发现节点: {remote.node} → wss={node.wss} upload={upload}");
        return node;
    }

    private void Persist(DiscoveredNode node)
    {
        lock (_gate)
        {
            _memCache = node;
            // Memory, Settings and AppConfig are all updated under one lock, so ValidCache cannot
            // see a half-stored node.
            PrisalinServices.Settings.SetString(CacheKey, JsonSerializer.Serialize(node));
            ApplyAddresses(node);
        }
    }

    /// <summary>将发现的上传/WhatsApp 地址写入 <see cref="AppConfig"/>。
    /// 非法 URL 静默忽略（保留当前值）。</summary>
    private static void ApplyAddresses(DiscoveredNode node)
    {
        // Both URLs must parse as absolute; a failed parse leaves that AppConfig value unchanged
        // without logging.
        if (Uri.TryCreate(node.upload, UriKind.Absolute, out var upload))
            AppConfig.UploadBaseURL = upload;
        if (Uri.TryCreate(node.whatsapp, UriKind.Absolute, out var wa))
            AppConfig.WhatsAppBaseURL = wa;
    }

    /// <summary>node/discover 不可达时按区域本地推断节点：中国大陆走 ws-gz，港澳走 ws-hk，其余走 ws-sg。</summary>
    private static Uri LocalInfer()
    {
        // The choice depends only on the OS region setting, not on network location, so a device
        // whose region is set to CN always gets the first address.
        var region = RegionInfo.CurrentRegion.TwoLetterISORegionName; // ISO 代码
        string wss;
        switch (region)
        {
            case "CN":
                wss = "wss://ws-gz.chat-node.example/im";
                break;
            case "HK":
            case "MO":
                wss = "wss://ws-hk.chat-node.example/im";
                break;
            default:
                wss = "wss://ws-sg.chat-node.example/im";
                break;
        }
        Console.WriteLine($"[NodeDiscovery] 本地推断节点（区域: {region}）: {wss}");
        return new Uri(wss);
    }
}

/*
 * Streams an AI chat reply token by token over server-sent events, with a non-streaming fallback.
 * StreamChatAsync posts the messages to ai/chat/stream and reads the response line by line,
 * tracking the current event name. Each delta's text goes to onToken until a done event yields the
 * conversation id. A 404/405 status or a non-event-stream content type triggers a switch to
 * ai/chat, which replays the whole reply to onToken piece by piece.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Prisalin.Core.Data;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public sealed class AiChatStreamClient
{
    /// <summary>
    /// The single shared instance, made possible by the private constructor, reuses one HttpClient
    /// across calls.
    /// </summary>
    public static readonly AiChatStreamClient Shared = new();

    private readonly HttpClient _http;
    private readonly JsonSerializerOptions _json;

    private AiChatStreamClient()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(310) };
        _json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
    }

    /// <summary>
    /// Returns the conversation id from the done event, or null after the fallback or when none is
    /// given. Only NotSSE falls back; other StreamException kinds and cancellation propagate to the
    /// caller.
    /// </summary>
    public async Task<long?> StreamChatAsync(
        List<DeepSeekChatMessage> messages,
        Action<string> onToken,
        long? conversationId = null,
        string? scene = null,
        string? tutorLevel = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await SseChatAsync(messages, conversationId, scene, tutorLevel, onToken, cancellationToken);
        }
        catch (StreamException ex) when (ex.Kind == StreamErrorKind.NotSSE)
        {
            Console.WriteLine("[AiChatStreamClient] 服务端不支持 SSE，回退非流式 /ai/chat");
            await FallbackChatAsync(messages, onToken, cancellationToken);
            return null;
        }
    }

    private async Task<long?> SseChatAsync(
        List<DeepSeekChatMessage> messages,
        long? conversationId,
        string? scene,
        string? tutorLevel,
        Action<string> onToken,
        CancellationToken cancellationToken)
    {
        var url = new Uri(AppConfig.ApiBaseURL, "ai/chat/stream");
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Accept.ParseAdd("text/event-stream");
        var token = TokenStore.Shared.AccessToken();
        if (token is not null)
        {
            // The token goes in a custom accessToken header, which is omitted when no token is
            // stored.
            req.Headers.TryAddWithoutValidation("accessToken", token);
        }

        var body = new StreamRequestBody
        {
            conversationId = conversationId,
            scene = scene,
            tutorLevel = tutorLevel,
            messages = messages
        };
        var jsonPayload = JsonSerializer.Serialize(body, _json);
        req.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body can be read while it is
            // still streaming instead of being buffered first.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is, so callers see a cancel rather than NoResponse.
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiChatStreamClient] SSE transport error: {ex}");
            throw StreamException.NoResponse();
        }

        if (resp.StatusCode != HttpStatusCode.OK)
        {
            Console.WriteLine($"[AiChatStreamClient] SSE HTTP {(int)resp.StatusCode}");
            // 404 or 405 means the stream endpoint is absent, which leads to the fallback; any
            // other status, such as 500, becomes HttpError(500).
            if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
            {
                throw StreamException.NotSSE();
            }
            throw StreamException.HttpError((int)resp.StatusCode);
        }

        var contentType = resp.Content.Headers.ContentType?.MediaType ?? "";
        // A 200 response with another type, such as application/json, also counts as no SSE
        // support.
        if (!contentType.ToLowerInvariant().Contains("text/event-stream"))
        {
            throw StreamException.NotSSE();
        }

        using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        // The event name is not reset after a data line, so it applies to every data line until
        // the next event: line.
        string eventName = "message";
        long? resultConversationId = null;
        bool receivedAny = false;

        string? line;
        // Example: "event: delta" followed by "data: {"v":"Hi"}" calls onToken("Hi"). Blank lines
        // and other lines fail the data: check and are skipped.
        while ((line = await reader.ReadLineAsync(cancellationToken)) is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                eventName = line.Substring("event:".Length).Trim();
                continue;
            }
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            var data = line.Substring("data:".Length).Trim();
            if (data.Length == 0) continue;

            switch (eventName)
            {
                case "delta":
                    {
                        var delta = TryReadString(data, "v");
                        // Here continue moves on to the next line, ignoring deltas without a
                        // string v.
                        if (string.IsNullOrEmpty(delta)) continue;
                        receivedAny = true;
                        onToken(delta);
                        break;
                    }
                case "done":
                    resultConversationId = TryReadConversationId(data);
                    // done ends reading at once, even if more lines follow.
                    return resultConversationId;
                case "error":
                    {
                        var messageStr = TryReadString(data, "message");
                        if (string.IsNullOrEmpty(messageStr)) messageStr = "AI 未知错误";
                        throw StreamException.ServerError(messageStr);
                    }
                default:
                    break;
            }
        }

        // If the stream closes without done and no delta text arrived, the reply is treated as
        // empty; if some text arrived, null is returned.
        if (!receivedAny)
        {
            throw StreamException.EmptyResponse();
        }
        return resultConversationId;
    }

    private static string? TryReadString(string json, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String)
            {
                return el.GetString();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiChatStreamClient] parse '{key}' failed: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Accepts only a numeric conversationId that fits in a long; a string such as "42" yields
    /// null.
    /// </summary>
    private static long? TryReadConversationId(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("conversationId", out var el)
                && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var l))
            {
                return l;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiChatStreamClient] parse conversationId failed: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// Only messages are sent here, so conversationId, scene and tutorLevel are dropped.
    /// </summary>
    private static async Task FallbackChatAsync(List<DeepSeekChatMessage> messages, Action<string> onToken, CancellationToken cancellationToken)
    {
        AIChatResponse resp;
        try
        {
            resp = await ApiClient.Shared.AiChatAsync(new AIChatRequest { messages = messages });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AiChatStreamClient] fallback error: {ex}");
            throw;
        }
        var content = resp.content ?? "";
        // Splitting by text element keeps emoji and combining marks whole; a decomposed "héllo"
        // gives 5 tokens, each followed by a 20 ms delay.
        var enumerator = StringInfo.GetTextElementEnumerator(content);
        while (enumerator.MoveNext())
        {
            cancellationToken.ThrowIfCancellationRequested();
            onToken(enumerator.Current.ToString());
            await Task.Delay(20, cancellationToken);
        }
    }

    private sealed class StreamRequestBody
    {
        public long? conversationId { get; set; }
        public string? scene { get; set; }
        public string? tutorLevel { get; set; }
        public List<DeepSeekChatMessage> messages { get; set; } = new();
    }
}

/*
 * Sends every API call through one shared HttpClient with the same steps: build the URL, add
 * Accept, any extra headers and the accessToken header, serialize the body, send, then turn
 * failures, HTTP statuses and the code/message/data envelope into either the data value or an
 * ApiException. The public verbs all funnel into RequestAsync, while uploads take a parallel
 * multipart path that ends in the same envelope unwrapping. A 401, as HTTP status or envelope
 * code, triggers one token refresh under a lock and a single retry; if the refresh fails,
 * OnUnauthorized is awaited before the Unauthorized exception is thrown.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Prisalin.Core.Data;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public sealed class ApiClient
{
    /// <summary>
    /// Process-wide instance; with the private constructor, all callers share one HttpClient and
    /// one refresh lock.
    /// </summary>
    public static readonly ApiClient Shared = new ApiClient();

    private readonly HttpClient _http;
    /// <summary>
    /// With no naming policy, the lowercase DTO property names such as code, message and data are
    /// the exact wire keys, and null properties are still written because nothing is ignored.
    /// </summary>
    private readonly JsonSerializerOptions _json;

    /// <summary>
    /// Awaited after a 401 that a refresh could not cure, just before ApiException.Unauthorized is
    /// thrown; when it is null, nothing runs.
    /// </summary>
    public Func<Task>? OnUnauthorized { get; set; }

    /// <summary>
    /// Lets only one refresh run at a time; a caller that waited still performs its own refresh
    /// once it gets in.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private ApiClient()
    {
        // The timeout comes from AppConfig.RequestTimeoutSeconds (20 s); a timeout surfaces as a
        // cancellation, which FriendlyTransport turns into the timeout message.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(AppConfig.RequestTimeoutSeconds) };
        // 服务端返回的是蛇形 + 驼峰混合（如 myId / friendId / appId），
        // 不要做命名策略转换。
        _json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        };
    }

    public void SetOnUnauthorized(Func<Task> handler) => OnUnauthorized = handler;

    public Task<TResp> PostAsync<TReq, TResp>(string path, TReq body, bool requiresAuth = true) =>
        RequestAsync<TResp>(HttpMethod.Post, path, body: body, requiresAuth: requiresAuth);

    /// <summary>
    /// Sends the parameters in the query string with no body, which is how the call endpoints are
    /// invoked.
    /// </summary>
    public Task<TResp> PostQueryAsync<TResp>(string path, IEnumerable<(string Key, string Value)> query,
        bool requiresAuth = true) =>
        RequestAsync<TResp>(HttpMethod.Post, path, query: query, requiresAuth: requiresAuth);

    // PUT 空响应（无请求体）
    public Task<TResp> PutAsync<TResp>(string path, IDictionary<string, string>? headers = null,
        bool requiresAuth = true) =>
        RequestAsync<TResp>(HttpMethod.Put, path, extraHeaders: headers, requiresAuth: requiresAuth);

    // PUT + JSON 请求体
    public Task<TResp> PutWithBodyAsync<TReq, TResp>(string path, TReq body, bool requiresAuth = true) =>
        RequestAsync<TResp>(HttpMethod.Put, path, body: body, requiresAuth: requiresAuth);

    public Task<TResp> GetAsync<TResp>(string path, IEnumerable<(string Key, string Value)>? query = null,
        bool requiresAuth = true) =>
        RequestAsync<TResp>(HttpMethod.Get, path, query: query, requiresAuth: requiresAuth);

    public Task<TResp> DeleteAsync<TResp>(string path, IEnumerable<(string Key, string Value)>? query = null,
        bool requiresAuth = true) =>
        RequestAsync<TResp>(HttpMethod.Delete, path, query: query, requiresAuth: requiresAuth);

    // DELETE + JSON 请求体（多选删除会话/朋友）
    public Task<TResp> DeleteWithBodyAsync<TReq, TResp>(string path, TReq body, bool requiresAuth = true) =>
        RequestAsync<TResp>(HttpMethod.Delete, path, body: body, requiresAuth: requiresAuth);

    // WhatsApp 相关接口
    public Task<TResp> GetWAAsync<TResp>(string path, IEnumerable<(string Key, string Value)>? query = null)
    {
        // Auth is forced on and the root is swapped for AppConfig.WhatsAppBaseURL; everything
        // else, including the 401 refresh, is the ordinary RequestAsync path.
        return RequestAsync<TResp>(HttpMethod.Get, path,
            query: query,
            requiresAuth: true,
            customBaseUrl: AppConfig.WhatsAppBaseURL);
    }

    public Task<TResp> PostWAAsync<TReq, TResp>(string path, TReq body)
    {
        return RequestAsync<TResp>(HttpMethod.Post, path,
            body: body,
            requiresAuth: true,
            customBaseUrl: AppConfig.WhatsAppBaseURL);
    }

    /// <summary>
    /// Posts one file as multipart form data to AppConfig.UploadBaseURL, read anew on each call.
    /// isRetry is true only on the recursive call made after a refresh, so a second 401 falls
    /// through to the error handling instead of looping.
    /// </summary>
    public async Task<TResp> UploadMultipartAsync<TResp>(
        string path, string fileFieldName, byte[] fileData, string filename, string mime,
        bool requiresAuth = true, bool isRetry = false)
    {
        var uri = BuildUrl(AppConfig.UploadBaseURL, path, null);
        using var req = new HttpRequestMessage(HttpMethod.Post, uri);
        HttpResponseMessage resp;
        try
        {
            // A new GUID boundary for each request keeps the boundary from matching bytes inside
            // the file.
            var form = new MultipartFormDataContent($"Boundary-{Guid.NewGuid()}");
            var content = new ByteArrayContent(fileData);
            content.Headers.ContentType = new MediaTypeHeaderValue(mime);
            form.Add(content, fileFieldName, filename);
            req.Content = form;
            req.Headers.Accept.ParseAdd("application/json");
            if (requiresAuth)
            {
                var token = TokenStore.Shared.AccessToken();
                if (token != null)
                {
                    req.Headers.TryAddWithoutValidation("accessToken", token);
                }
            }

            try
            {
                resp = await _http.SendAsync(req);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[ApiClient] uploadMultipart[{path}] transport error: {e}");
                throw ApiException.Transport(e);
            }

            // The body is read before the status checks so that an error response can be previewed
            // in the log.
            var data = await resp.Content.ReadAsByteArrayAsync();

            // Only the HTTP status is checked for 401 here; Unwrap treats an envelope code of 401
            // like any other failure code, so the upload is not retried on it.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && requiresAuth && !isRetry)
            {
                if (await RefreshTokenIfPossibleAsync())
                {
                    return await UploadMultipartAsync<TResp>(path, fileFieldName, fileData, filename, mime,
                        requiresAuth, isRetry: true);
                }
                await InvokeUnauthorized();
                throw ApiException.Unauthorized();
            }

            // Any status of 300 or more fails; the message "HTTP nnn" starts with HTTP, so
            // ApiException.Server replaces it with FriendlyHttp text, e.g. 413 gives the generic
            // request-error message.
            if (resp.StatusCode >= HttpStatusCode.MultipleChoices)
            {
                Console.WriteLine($"[ApiClient] uploadMultipart[{path}] HTTP {(int)resp.StatusCode}: {Preview(data, 300)}");
                throw ApiException.Server((int)resp.StatusCode, $"HTTP {(int)resp.StatusCode}");
            }

            return Unwrap<TResp>(data, path);
        }
        finally
        {
            req?.Dispose();
        }
    }

    /// <summary>
    /// Core pipeline behind every verb except uploads. customBaseUrl falls back to ApiBaseURL, and
    /// the retry gets the same arguments, so the second attempt rebuilds an identical request that
    /// picks up the refreshed token.
    /// </summary>
    private async Task<TResp> RequestAsync<TResp>(
        HttpMethod method,
        string path,
        object? body = null,
        IEnumerable<(string Key, string Value)>? query = null,
        IDictionary<string, string>? extraHeaders = null,
        bool requiresAuth = true,
        bool isRetry = false,
        Uri? customBaseUrl = null)
    {
        var uri = BuildUrl(customBaseUrl ?? AppConfig.ApiBaseURL, path, query);
        using var req = new HttpRequestMessage(method, uri);
        HttpResponseMessage resp;
        try
        {
            req.Headers.Accept.ParseAdd("application/json");
            if (extraHeaders != null)
            {
                foreach (var (k, v) in extraHeaders)
                {
                    // TryAddWithoutValidation accepts nonstandard header names and values as
                    // given; a header it refuses returns false and is skipped.
                    req.Headers.TryAddWithoutValidation(k, v);
                }
            }

            if (requiresAuth)
            {
                var token = TokenStore.Shared.AccessToken();
                if (token != null)
                {
                    // When there is no token, the header is simply left out, and the server's 401
                    // then leads into the refresh path.
                    req.Headers.TryAddWithoutValidation("accessToken", token);
                }
            }

            if (body != null)
            {
                // Serializing with the runtime type rather than object keeps every property of the
                // concrete request class.
                var json = JsonSerializer.Serialize(body, body.GetType(), _json);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            try
            {
                resp = await _http.SendAsync(req);
            }
            catch (Exception e)
            {
                // Any send failure, timeouts included, becomes a Transport exception whose text
                // FriendlyTransport picks by exception type.
                throw ApiException.Transport(e);
            }

            var data = await resp.Content.ReadAsByteArrayAsync();

            // HTTP-level 401: refresh once and retry with isRetry true. If the retry also gets
            // 401, this block is skipped and the status check below throws Server(401), which
            // FriendlyHttp still words as an expired login.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && requiresAuth && !isRetry)
            {
                if (await RefreshTokenIfPossibleAsync())
                {
                    return await RequestAsync<TResp>(method, path, body, query, extraHeaders,
                        requiresAuth, isRetry: true, customBaseUrl);
                }
                // The callback is awaited before the throw, so it has finished by the time callers
                // see the exception.
                await InvokeUnauthorized();
                throw ApiException.Unauthorized();
            }

            if (resp.StatusCode >= HttpStatusCode.MultipleChoices)
            {
                Console.WriteLine($"[ApiClient] {method} {path} HTTP {(int)resp.StatusCode}: {Preview(data, 300)}");
                throw ApiException.Server((int)resp.StatusCode, $"HTTP {(int)resp.StatusCode}");
            }

            ApiEnvelope<TResp>? envelope;
            try
            {
                // A body that is not JSON, or does not fit ApiEnvelope<TResp>, lands in the catch
                // and is logged with a preview of up to 500 bytes.
                envelope = JsonSerializer.Deserialize<ApiEnvelope<TResp>>(data, _json);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[ApiClient] {method} {path} decode FAILED. Raw: {Preview(data, 500)}");
                throw ApiException.Decoding(e);
            }
            // A literal JSON null body deserializes to null instead of throwing, hence this
            // separate check.
            if (envelope == null)
            {
                throw ApiException.NoResponse();
            }
            // A business-level 401 inside an HTTP 200 response gets the same single refresh and
            // retry as the HTTP 401 above.
            if (envelope.code == 401 && requiresAuth && !isRetry)
            {
                if (await RefreshTokenIfPossibleAsync())
                {
                    return await RequestAsync<TResp>(method, path, body, query, extraHeaders,
                        requiresAuth, isRetry: true, customBaseUrl);
                }
                await InvokeUnauthorized();
                throw ApiException.Unauthorized();
            }
            if (!envelope.IsSuccess)
            {
                // Any code other than 200 fails; e.g. {code:500, message:""} has an empty message,
                // so the user sees FriendlyHttp(500).
                throw ApiException.Server(envelope.code, envelope.message ?? "Unknown error");
            }
            return ExtractData(envelope, path);
        }
        finally
        {
            req?.Dispose();
        }
    }

    /// <summary>
    /// Envelope handling for the upload path; it matches the end of RequestAsync but has no refresh
    /// on an envelope code of 401.
    /// </summary>
    private TResp Unwrap<TResp>(byte[] bytes, string path)
    {
        ApiEnvelope<TResp>? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<ApiEnvelope<TResp>>(bytes, _json);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[ApiClient] [{path}] decode FAILED. Raw: {Preview(bytes, 500)}");
            throw ApiException.Decoding(e);
        }
        if (envelope == null)
        {
            throw ApiException.NoResponse();
        }
        if (!envelope.IsSuccess)
        {
            throw ApiException.Server(envelope.code, envelope.message ?? "Unknown error");
        }
        return ExtractData(envelope, path);
    }

    // code==200 时 data 可能为 null（如 complaint/initiate、call/handup）。
    // 这是预期的空响应 —— 不应抛 NoResponse。data 为 null 时，
    // 这里兜底尝试从 `{}` 解出 T，保证 EmptyValue 等返回
    // 非 null 实例给调用方。
    private TResp ExtractData<TResp>(ApiEnvelope<TResp> envelope, string path)
    {
        // A null data fails this pattern. For a value-type TResp, a missing data is the default
        // value (0, false), which passes, so the fallback below only comes into play for reference
        // types.
        if (envelope.data is TResp data)
        {
            return data;
        }
        // data 缺失：再试一次从 `{}` 解出，失败则抛错
        try
        {
            var emptyBody = Encoding.UTF8.GetBytes("{}");
            // Trace: for a class with settable properties, {} yields an instance with default
            // values, which is returned; for TResp = List<AppVo>, {} is not an array, the
            // serializer throws, and control reaches the throw below.
            var fallback = JsonSerializer.Deserialize<TResp>(emptyBody, _json);
            if (fallback != null)
            {
                return fallback;
            }
        }
        catch
        {
            // fallthrough
        }
        // Code 200 is passed in here, so the text is the server's message when there is one, and
        // otherwise the missing-data note.
        throw ApiException.Server(envelope.code, envelope.message ?? "响应缺少 data");
    }

    /// <summary>
    /// Decodes at most max bytes as UTF-8 for logging; e.g. a 1,200-byte body with max 300 logs
    /// only its first 300 bytes.
    /// </summary>
    private static string Preview(byte[] bytes, int max = 300)
    {
        try { return Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, max)); }
        catch { return $"<binary, {bytes.Length} bytes>"; }
    }

    private async Task InvokeUnauthorized()
    {
        // Copying the handler to a local first means one swapped in concurrently cannot become
        // null between the check and the call.
        var handler = OnUnauthorized;
        if (handler != null)
        {
            await handler();
        }
    }

    /// <summary>
    /// Merges any query written inline in path with the query argument, then encodes the whole
    /// query again. Example: path "user/search?kw=a b" plus [("page","2")] gives
    /// user/search?kw=a%20b&amp;page=2 under the root. Every key and value is escaped here, so a
    /// pre-escaped %20 inside path would be sent as %2520.
    /// </summary>
    private static Uri BuildUrl(Uri root, string path, IEnumerable<(string Key, string Value)>? query)
    {
        var cleanPath = path;
        var queryParts = new List<(string Key, string Value)>();
        var qsIndex = path.IndexOf('?');
        if (qsIndex >= 0)
        {
            cleanPath = path[..qsIndex];
            var rawQs = path[(qsIndex + 1)..];
            foreach (var pair in rawQs.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the first '=' only, so values may contain '='; a bare key such as
                // "flag" gets a null value and is later written as just "flag".
                var kv = pair.Split('=', 2);
                queryParts.Add((kv[0], kv.Length > 1 ? kv[1] : null!));
            }
        }
        if (query != null)
        {
            queryParts.AddRange(query);
        }

        // Trimming the leading slash keeps the path relative, so it is appended to the root's own
        // path rather than replacing it; this relies on the root ending with '/'.
        var builder = new UriBuilder(new Uri(root, cleanPath.TrimStart('/')));
        if (queryParts.Count > 0)
        {
            var qs = string.Join("&", queryParts.Select(p =>
                Uri.EscapeDataString(p.Key) + (p.Value != null ? "=" + Uri.EscapeDataString(p.Value) : "")));
            // Assigning Query replaces any query the root carried.
            builder.Query = qs;
        }
        return builder.Uri;
    }

    /// <summary>
    /// Returns true only when a refresh token exists, the PUT to refreshToken answers HTTP 200, the
    /// envelope code is 200 and data is present; the new tokens are then saved for the retry to
    /// pick up. Every other outcome, exceptions included, yields false, so the caller falls back to
    /// the unauthorized path.
    /// </summary>
    private async Task<bool> RefreshTokenIfPossibleAsync()
    {
        // This request does not go through RequestAsync, so a 401 from the refresh endpoint cannot
        // start another refresh.
        await _refreshLock.WaitAsync();
        try
        {
            var refresh = TokenStore.Shared.RefreshToken();
            if (refresh == null) return false;

            var uri = new Uri(AppConfig.ApiBaseURL, "refreshToken");
            using var req = new HttpRequestMessage(HttpMethod.Put, uri);
            req.Headers.TryAddWithoutValidation("refreshToken", refresh);
            req.Headers.Accept.ParseAdd("application/json");
            var resp = await _http.SendAsync(req);
            if (resp.StatusCode != HttpStatusCode.OK) return false;

            var data = await resp.Content.ReadAsByteArrayAsync();
            var envelope = JsonSerializer.Deserialize<ApiEnvelope<LoginResponse>>(data, _json);
            if (envelope is not { IsSuccess: true }) return false;

            var authData = envelope.data;
            if (authData == null) return false;
            TokenStore.Shared.Save(authData);
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[ApiClient] refreshToken error: {e}");
            return false;
        }
        finally
        {
            // Released in finally, so an early return or an exception never leaves the lock held.
            _refreshLock.Release();
        }
    }
}

/// <summary>
/// Expected shape of every JSON response body; the lowercase property names are the wire keys under
/// the client's serializer options.
/// </summary>
public sealed class ApiEnvelope<T>
{
    public int code { get; set; }
    public string? message { get; set; }
    public T? data { get; set; }

    /// <summary>
    /// Only 200 counts as success; any other code fails, including 0 when the key is absent.
    /// </summary>
    public bool IsSuccess => code == 200;
}

// 服务端返回的错误对象（网络 / HTTP / 业务 / 解码），按种类映射成用户能看懂的中文。
// 各 VM 应当直接展示 ErrorMessage，而不是把异常类型名（如
// "Prisalin.Core.Handlers.PrisalinServicesNotInitializedException"）透给用户。
public sealed class ApiException : Exception
{
    public enum Kind { Server, Unauthorized, Decoding, Transport, NoResponse }

    public Kind ErrorKind { get; }
    /// <summary>
    /// Filled only by the Server factory, with the HTTP status or envelope code; the other kinds
    /// leave it 0.
    /// </summary>
    public int ServerCode { get; }

    private ApiException(Kind kind, string message, int serverCode = 0, Exception? inner = null)
        : base(message, inner)
    {
        ErrorKind = kind;
        ServerCode = serverCode;
    }

    /// <summary>
    /// Keeps a real server message and replaces empty text, or text starting with HTTP, with a
    /// friendly one. Traces: (404, "HTTP 404") gives the not-found text; (1001, "") gives the busy
    /// text, since 1001 ≥ 500; (302, null) gives the generic network text.
    /// </summary>
    public static ApiException Server(int code, string message)
    {
        var trimmed = (message ?? "").Trim();
        var final = trimmed.Length > 0 && !trimmed.StartsWith("HTTP", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : FriendlyHttp(code);
        return new ApiException(Kind.Server, final, serverCode: code);
    }

    public static ApiException Unauthorized() => new ApiException(Kind.Unauthorized, "登录已过期，请重新登录");

    public static ApiException Decoding(Exception e) => new ApiException(Kind.Decoding, "数据异常，请稍后重试", inner: e);

    public static ApiException Transport(Exception e) => new ApiException(Kind.Transport, FriendlyTransport(e), inner: e);

    public static ApiException NoResponse() => new ApiException(Kind.NoResponse, "服务器未响应，请稍后重试");

    /// <summary>
    /// The arms are checked in order, so 503 hits the ≥ 500 arm, and 408 is the only 4xx mapped to
    /// the busy text.
    /// </summary>
    private static string FriendlyHttp(int code) => code switch
    {
        >= 500 => "服务器繁忙，请稍后重试",
        >= 400 => code switch
        {
            401 => "登录已过期，请重新登录",
            403 => "没有权限访问",
            404 => "请求的内容不存在",
            408 => "服务器繁忙，请稍后重试",
            429 => "操作太频繁，请稍后再试",
            _ => "请求有误，请稍后重试",
        },
        _ => "网络异常，请稍后重试",
    };

    /// <summary>
    /// HttpClient reports its timeout as a TaskCanceledException, so the first arm yields the
    /// timeout text; a SocketException wrapped as the InnerException of another type also maps to
    /// the connection-failure text.
    /// </summary>
    private static string FriendlyTransport(Exception e) => e switch
    {
        TaskCanceledException or OperationCanceledException => "网络请求超时，请检查网络后重试",
        System.Net.Sockets.SocketException => "网络连接失败，请检查网络设置",
        HttpRequestException => "网络连接失败，请检查网络设置",
        _ when e.InnerException is System.Net.Sockets.SocketException => "网络连接失败，请检查网络设置",
        _ => "网络异常，请稍后重试",
    };
}

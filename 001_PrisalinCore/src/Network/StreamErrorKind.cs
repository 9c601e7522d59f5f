namespace Prisalin.Core.Network;

/// <summary>AI 流式调用的失败原因 —— 用来让 UI 别再笼统地说"参数问题"。</summary>
public enum StreamErrorKind
{
    /// <summary>服务器一直没动静</summary>
    NoResponse,
    /// <summary>HTTP 非 200（404 / 502 / 认证失败等）</summary>
    HttpError,
    /// <summary>返回了 200 但不是 SSE</summary>
    NotSSE,
    /// <summary>SSE 流结束了但没收到任何 token</summary>
    EmptyResponse,
    /// <summary>服务端推过来一条 error SSE</summary>
    ServerError
}

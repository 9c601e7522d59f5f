/*
 * Error type for the streaming chat path, tagged with a StreamErrorKind and, for HTTP failures,
 * the status code.
 */
namespace Prisalin.Core.Network;

public sealed class StreamException : Exception
{
    public StreamErrorKind Kind { get; }
    /// <summary>
    /// Set only by HttpError; the other factories leave it 0.
    /// </summary>
    public int HttpStatus { get; }

    private StreamException(StreamErrorKind kind, string message, int httpStatus = 0)
        : base(message)
    {
        Kind = kind;
        HttpStatus = httpStatus;
    }

    public static StreamException NoResponse() => new StreamException(StreamErrorKind.NoResponse, "无响应");

    public static StreamException HttpError(int status) =>
        new StreamException(StreamErrorKind.HttpError, $"HTTP 错误 {status}", status);

    public static StreamException NotSSE() => new StreamException(StreamErrorKind.NotSSE, "服务端未返回 SSE 流");

    public static StreamException EmptyResponse() => new StreamException(StreamErrorKind.EmptyResponse, "AI 返回了空内容");

    /// <summary>
    /// Carries the server's own message unchanged, unlike the fixed texts of the other factories.
    /// </summary>
    public static StreamException ServerError(string message) => new StreamException(StreamErrorKind.ServerError, message);
}

namespace Prisalin.Core.Data;

/// <summary>
/// Everything the UI needs to render one inbound message, pre-resolved by
/// the core: sender id, peer id, session type, message type and content.
/// </summary>
public sealed class IncomingMessageNotice
{
    /// <summary>Id of the sending user.</summary>
    public long SenderId { get; init; }

    /// <summary>Id of the peer (friend or group) the message belongs to.</summary>
    public long PeerId { get; init; }

    /// <summary>Session type of the message.</summary>
    public int SessionType { get; init; }

    /// <summary>True when <see cref="SessionType"/> is 1.</summary>
    public bool IsGroup => SessionType == 1;

    /// <summary>Message content type.</summary>
    public int MessageType { get; init; }

    /// <summary>Message content.</summary>
    public string Content { get; init; } = "";
}

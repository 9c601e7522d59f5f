/*
 * Passes a chat history to AiChatStreamClient.Shared, which does the streaming; beforehand the
 * messages are copied, and a blank last user turn gets a prompt when image data is supplied.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

// 复用 AiChatStreamClient 的流式实现。
public sealed class DeepSeekStreamClient
{
    public static readonly DeepSeekStreamClient Shared = new DeepSeekStreamClient();

    private DeepSeekStreamClient() { }

    public Task StreamChatAsync(
        List<DeepSeekChatMessage> messages,
        Action<string> onToken,
        byte[]? imageData = null,
        CancellationToken cancellationToken = default)
    {
        var msgs = BuildMessages(messages, imageData);
        // onToken and cancellationToken are forwarded as given.
        return AiChatStreamClient.Shared.StreamChatAsync(msgs, onToken, cancellationToken: cancellationToken);
    }

    private static List<DeepSeekChatMessage> BuildMessages(List<DeepSeekChatMessage> messages, byte[]? imageData)
    {
        // Each message is copied into a new object, so the caller's list and items are not
        // modified.
        var list = new List<DeepSeekChatMessage>(messages.Select(m => new DeepSeekChatMessage { role = m.role, content = m.content }));

        if (imageData != null)
        {
            // Only the last user message is checked; earlier blank ones stay as they are, and a
            // history with no user message is returned unchanged.
            var lastUserIdx = list.FindLastIndex(m => m.role == "user");
            if (lastUserIdx >= 0 && string.IsNullOrWhiteSpace(list[lastUserIdx].content))
            {
                list[lastUserIdx] = new DeepSeekChatMessage { role = "user", content = "请描述这张图片" };
            }
        }

        return list;
    }
}

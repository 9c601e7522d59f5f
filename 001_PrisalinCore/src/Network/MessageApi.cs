/*
 * Wraps private-message and message-processing endpoints as ApiClient extensions: send, offline
 * loading, read marking, recall, text translation and audio transcription. All calls require auth.
 * Translation decodes into a private one-field response type and returns only its text, with "" as
 * the fallback. The transcription DTO is declared here and returned as it is.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public static class MessageApi
{
    public static Task<PrivateMessageVo> SendPrivateMessageAsync(this ApiClient api, PrivateMessageSendRequest body) =>
        api.PostAsync<PrivateMessageSendRequest, PrivateMessageVo>("message/private/send", body, requiresAuth: true);

    /// <summary>
    /// Paging matches the group offline loader: minId and size (default 200) are always sent as
    /// query tuples.
    /// </summary>
    public static Task<List<PrivateMessageVo>?> LoadOfflinePrivateMessagesAsync(this ApiClient api, long minId, int size = 200) =>
        api.GetAsync<List<PrivateMessageVo>>("message/private/loadOfflineMessage",
            new[] { ("minId", minId.ToString()), ("size", size.ToString()) }, requiresAuth: true);

    /// <summary>标记私聊已读。</summary>
    public static Task MarkPrivateReadAsync(this ApiClient api, long friendId) =>
        api.PutAsync<EmptyValue>($"message/private/readed?friendId={friendId}", requiresAuth: true);

    /// <summary>撤回私聊消息（`DELETE /message/private/recall/{id}`，返回 PrivateMessageVo）。</summary>
    public static Task<PrivateMessageVo?> RecallPrivateMessageAsync(this ApiClient api, long messageId) =>
        api.DeleteAsync<PrivateMessageVo?>($"message/private/recall/{messageId}", requiresAuth: true);

    /// <summary>消息翻译（`POST /translation/message`）。返回 `translatedContent`；
    /// 返回空串表示无结果。</summary>
    public static async Task<string> TranslateMessageAsync(this ApiClient api, long messageId, int messageType, string targetLanguage)
    {
        // All three inputs go as query tuples on a POST, not as a JSON body, and the response
        // decodes into the private TranslationResp.
        var resp = await api.PostQueryAsync<TranslationResp?>(
            "translation/message",
            new[]
            {
                ("messageId", messageId.ToString()),
                ("messageType", messageType.ToString()),
                ("targetLanguage", targetLanguage)
            },
            requiresAuth: true);
        // A null response and a null translatedContent both become "", so an empty string covers
        // every no-text outcome.
        return resp?.translatedContent ?? "";
    }

    /// <summary>音频转写翻译（`POST /transcription/audio`）。targetLanguage 为空时不带该参数。
    /// 返回完整 `AudioTranscriptionVo`。</summary>
    public static Task<AudioTranscriptionVo?> TranscribeAudioAsync(this ApiClient api,
        long messageId, int messageType, string? targetLanguage = null)
    {
        var query = new List<(string name, string value)>
        {
            ("messageId", messageId.ToString()),
            ("messageType", messageType.ToString())
        };
        // IsNullOrEmpty means both null and "" leave out targetLanguage, so only two tuples are
        // sent in those cases.
        if (!string.IsNullOrEmpty(targetLanguage)) query.Add(("targetLanguage", targetLanguage));
        return api.PostQueryAsync<AudioTranscriptionVo?>("transcription/audio", query, requiresAuth: true);
    }

    /// <summary>
    /// Only the translatedContent field is bound, so any other fields in the response are dropped
    /// during decoding.
    /// </summary>
    private sealed class TranslationResp
    {
        public string? translatedContent { get; set; }
    }
}

/// <summary>音频转写响应（camelCase）。</summary>
public sealed class AudioTranscriptionVo
{
    /// <summary>
    /// Every field is nullable, so a response that lacks a field decodes to null instead of a
    /// default such as 0 or false.
    /// </summary>
    public long? messageId { get; set; }
    public int? messageType { get; set; }
    /// <summary>转写原文。</summary>
    public string? transcribedText { get; set; }
    /// <summary>检测到的源语言代码</summary>
    public string? detectedLanguage { get; set; }
    /// <summary>翻译结果</summary>
    public string? translatedText { get; set; }
    /// <summary>是否需要翻译</summary>
    public bool? needsTranslation { get; set; }
}

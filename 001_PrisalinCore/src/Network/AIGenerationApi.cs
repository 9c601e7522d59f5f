/*
 * Extension methods on ApiClient for AI generation endpoints. Image and video work each pair a
 * POST that submits a request and returns an AITaskResponse with a GET that fetches an
 * AITaskResult by task id. Chat and text-to-speech are single POST calls. Each method only builds
 * the relative path and forwards to ApiClient's generic helpers.
 */
using System.Threading.Tasks;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public static class AIGenerationApi
{
    // 图片
    public static Task<AITaskResponse> GenerateImageAsync(this ApiClient api, AIImageRequest dto)
    {
        return api.PostAsync<AIImageRequest, AITaskResponse>("ai/image/generate", dto);
    }

    /// <summary>
    /// Fetches the result for a task id, which is put into the path as given with no escaping.
    /// </summary>
    public static Task<AITaskResult> GetImageResultAsync(this ApiClient api, string taskId)
    {
        return api.GetAsync<AITaskResult>($"ai/image/result/{taskId}");
    }

    // 视频
    public static Task<AITaskResponse> GenerateVideoAsync(this ApiClient api, AIVideoRequest dto)
    {
        return api.PostAsync<AIVideoRequest, AITaskResponse>("ai/video/generate", dto);
    }

    public static Task<AITaskResult> GetVideoResultAsync(this ApiClient api, string taskId)
    {
        return api.GetAsync<AITaskResult>($"ai/video/result/{taskId}");
    }

    // 聊天
    public static Task<AIChatResponse> AiChatAsync(this ApiClient api, AIChatRequest dto)
    {
        return api.PostAsync<AIChatRequest, AIChatResponse>("ai/chat", dto);
    }

    public static Task<AITtsResponse> AiTtsAsync(this ApiClient api, AITtsRequest dto)
    {
        return api.PostAsync<AITtsRequest, AITtsResponse>("ai/tts", dto);
    }
}

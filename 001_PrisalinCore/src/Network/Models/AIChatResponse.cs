/*
 * Holds the text of one AI chat reply in content, which starts as an empty string rather than
 * null.
 */
using System.Text.Json.Serialization;

namespace Prisalin.Core.Network.Models
{
    /// <summary>
    /// AI聊天响应VO
    /// </summary>
    public sealed class AIChatResponse
    {
        public string content { get; set; } = "";
    }
}

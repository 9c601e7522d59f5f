using System.Text;

namespace Prisalin.Core.Ai;

/// <summary>
/// 流式情绪标签剥离器
/// LLM 说话时会在句首插入/穿插 <emo:XXX> 标签（system prompt 里要求）
/// 本类用 pending buffer 缓冲"疑似标签"的字符，完整解析后再决定是输出文本还是提取情绪
///
/// 状态机：
/// - 遇到非 < 的字符直接进 output
/// - 收到 < 开头就进 pending；继续收字符直到 > 时闭合
/// - 闭合后检查 content 是否匹配 emo:... 模式
///
/// 为避免 pending 无限攒，加 max length 兜底
/// </summary>
public sealed class EmotionTagFilter
{
    /// <summary>
    /// Holds a possible tag from its opening '&lt;' until '&gt;' arrives, so a tag split across two
    /// tokens is still recognised.
    /// </summary>
    private readonly StringBuilder _pending = new();
    /// <summary>
    /// Once the buffer reaches 16 characters without a '&gt;', it is given back as text, so a stray
    /// '&lt;' never swallows the rest of the reply.
    /// </summary>
    private const int MaxTagLength = 16; // <emo:happy> 最长 11 字符，留点余量

    public EmotionTagFilter() { }

    /// <summary>
    /// 喂一段 token 进去，返回：
    /// - Text: 可以直接展示的文本（已剥掉合法的情绪标签）
    /// - Emotions: 这段里解析出的情绪列表（可能为空）
    /// </summary>
    public Result Feed(string token)
    {
        var text = new StringBuilder();
        var emos = new List<string>();

        foreach (var ch in token)
        {
            // While the buffer is non-empty, every character goes through the tag state machine
            // instead of straight to output.
            if (_pending.Length > 0)
            {
                // 正在攒疑似标签
                if (ch == '<')
                {
                    // 上一个未闭合的我们当作文本处理，重新开启一个
                    text.Append(_pending);
                    _pending.Clear();
                    _pending.Append(ch);
                }
                else if (ch == '>')
                {
                    _pending.Append(ch);
                    // Only a complete "<emo:WORD>" counts as a mood; "<b>" or "<emo:>" is written
                    // back out unchanged.
                    var emo = ParseTag(_pending.ToString());
                    if (emo != null)
                    {
                        emos.Add(emo);
                    }
                    else
                    {
                        // 非法标签：直接吐回原文本
                        text.Append(_pending);
                    }
                    _pending.Clear();
                }
                else
                {
                    _pending.Append(ch);
                    // Example: "<emo:" followed by 11 more non-'>' characters reaches 16 and is
                    // emitted as plain text.
                    if (_pending.Length >= MaxTagLength)
                    {
                        // 太长了，不可能是合法标签，原样吐回
                        text.Append(_pending);
                        _pending.Clear();
                    }
                }
            }
            else if (ch == '<')
            {
                _pending.Append(ch);
            }
            else
            {
                text.Append(ch);
            }
        }

        return new Result(text.ToString(), emos);
    }

    /// <summary>流结束时调用 — 把残留的 pending 当文本吐出去（防止某些异常流程丢字符）</summary>
    public string Flush()
    {
        // Returns the unfinished tag text at the end of a stream; without this a trailing "<emo"
        // would be lost.
        var leftover = _pending.ToString();
        _pending.Clear();
        return leftover;
    }

    /// <summary>匹配 &lt;emo:WORD&gt;，WORD 只允许字母</summary>
    private static string? ParseTag(string raw)
    {
        // raw 形如 "<emo:happy>"
        if (!raw.StartsWith("<emo:", StringComparison.Ordinal) || !raw.EndsWith(">", StringComparison.Ordinal))
            return null;
        // Removes the 5-character "<emo:" prefix and the final '>', so "<emo:happy>" gives
        // "happy".
        var content = raw.Substring(5, raw.Length - 6);
        if (content.Length == 0) return null;
        foreach (var c in content)
        {
            // Digits, spaces and '_' reject the tag, so "<emo:very_happy>" is treated as text.
            if (!char.IsLetter(c)) return null;
        }
        return content;
    }

    public readonly record struct Result(string Text, IReadOnlyList<string> Emotions);
}

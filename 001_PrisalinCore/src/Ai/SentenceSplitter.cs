using System.Text;

namespace Prisalin.Core.Ai;

/// <summary>
/// 把流式 LLM 文本切成"句子"（给 TTS 一段一段念）。
///
/// 规则（按优先级）：
/// 1. 句号 / 问号 / 感叹号 / 分号 / 换行 → 强制断开
/// 2. 逗号（普通 + 顿号） → 当满足更低长度门槛时断开
///    - 第一段更低（FirstClauseMin） — 加快"发送 → 首字"到第一段播出的延迟
///    - 之后用中等长度门槛（ClauseMin） — 听感自然
/// 3. 超过 Max 长度兜底
/// </summary>
public sealed class SentenceSplitter
{
    private readonly StringBuilder _buf = new();
    /// <summary>
    /// True until the first segment is emitted, so the first clause can use the lower comma
    /// threshold.
    /// </summary>
    private bool _firstChunkPending = true;

    private const string Terminators = "。！？；!?;\n";
    private const string Commas = "，,、";

    private const int Min = 4;             // 句子最小长度

    /// <summary>第一段分句的最小长度 — 加快首字到 TTS 第一段的延迟。</summary>
    private const int FirstClauseMin = 5;

    /// <summary>之后分句的最小长度 — 听感更连贯。</summary>
    private const int ClauseMin = 18;

    private const int Max = 120;           // 长度兜底

    public List<string> Feed(string text)
    {
        var outList = new List<string>();
        foreach (var ch in text)
        {
            _buf.Append(ch);
            // Length is measured after trimming, so leading spaces and newlines do not count
            // toward Min or the comma thresholds.
            var cur = _buf.ToString().Trim().Length;

            // ── 终止符 ──
            if (Terminators.IndexOf(ch) >= 0 && cur >= Min)
            {
                Emit(outList); continue;
            }

            // ── 逗号 / 顿号 ──
            if (Commas.IndexOf(ch) >= 0)
            {
                var threshold = _firstChunkPending ? FirstClauseMin : ClauseMin;
                if (cur >= threshold)
                {
                    Emit(outList); continue;
                }
            }

            // ── 长度兜底 ──
            if (_buf.Length >= Max)
            {
                Emit(outList);
            }
        }
        return outList;
    }

    public string Flush()
    {
        var leftover = _buf.ToString().Trim();
        _buf.Clear();
        // Resets the first-clause state so the next reply again gets the quick first segment.
        _firstChunkPending = true;
        return leftover;
    }

    private void Emit(List<string> outList)
    {
        var s = _buf.ToString().Trim();
        _buf.Clear();
        _firstChunkPending = false;
        // Emit always clears the first-clause flag, even when the trimmed text is empty and
        // nothing is added.
        if (s.Length > 0) outList.Add(s);
    }
}

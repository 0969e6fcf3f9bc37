/*
 * Gives rough token counts for messages and tool definitions by weighting each character as CJK or
 * not. EstimateMessage adds a fixed overhead to the text, reasoning and tool-call estimates, plus
 * a flat cost per image part. EstimateTools serializes each parameter schema and adds a sixth on
 * top.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 上下文 token 粗略估算。
/// CJK 字符按 0.6 token/字，ASCII 按 0.25 token/字。
/// </summary>
public static class ContextTokenEstimator
{
    /// <summary>
    /// Added once per non-null message, even when it has no text.
    /// </summary>
    public const int PerMessageOverhead = 4;   // 每条消息的固定开销

    /// <summary>估算消息数组总 token。</summary>
    public static int EstimateMessages(IEnumerable<AiMessage> messages)
    {
        int total = 0;
        foreach (var m in messages) total += EstimateMessage(m);
        return total;
    }

    /// <summary>估算单条消息 token。</summary>
    public static int EstimateMessage(AiMessage? msg)
    {
        if (msg == null) return 0;
        int tokens = PerMessageOverhead + EstimateText(msg.Content) + EstimateText(msg.ReasoningContent);
        if (msg.ToolCalls != null)
        {
            foreach (var tc in msg.ToolCalls)
                tokens += EstimateText(tc.Function?.Name) + EstimateText(tc.Function?.Arguments);
        }
        if (msg.ContentParts != null)
        {
            foreach (var part in msg.ContentParts)
            {
                // Parts that are not text count only when they carry an image URL, each at the
                // flat ImageTokens cost.
                if (part.Type == "text") tokens += EstimateText(part.Text);
                else if (part.ImageUrl != null) tokens += ImageTokens;
            }
        }
        return tokens;
    }

    /// <summary>估算工具定义总 token（工具定义随每次请求发送，计入上下文）。</summary>
    public static int EstimateTools(IReadOnlyList<ToolDefinition>? tools)
    {
        if (tools == null) return 0;
        int total = 0;
        foreach (var t in tools)
        {
            var fn = t.Function;
            if (fn == null) continue;
            total += EstimateText(fn.Name) + EstimateText(fn.Description);
            // Example: if name, description and schema total 60, the method returns 60 + 60 / 6 =
            // 70.
            total += EstimateText(SafeJson(fn.Parameters));
        }
        // JSON schema 结构开销（括号/冒号/逗号等，约占 17%）
        return total + total / 6;
    }

    /// <summary>
    /// Falls back to ToString when serialization throws, so one bad schema does not abort the
    /// estimate.
    /// </summary>
    private static string SafeJson(object? value)
    {
        if (value == null) return "";
        try { return JsonSerializer.Serialize(value); }
        catch { return value.ToString() ?? ""; }
    }

    // 图像 token 固定估算
    private const int ImageTokens = 1024;

    /// <summary>单文本 token 估算（CJK 0.6、ASCII 0.25）。</summary>
    public static int EstimateText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int cjk = 0, ascii = 0;
        // Example: "ab中文" gives cjk 2 and ascii 2, so 2 * 3 / 5 = 1, 2 / 4 = 0, plus 1, for 2
        // tokens. Every non-empty text adds at least 1.
        foreach (char ch in text)
        {
            if (IsCjk(ch)) cjk++; else ascii++;
        }
        // CJK = 0.6/char, ASCII = 0.25/char (≈ 1/4)
        return cjk * 3 / 5 + ascii / 4 + 1;
    }

    /// <summary>
    /// Any character outside these ranges, including Latin letters, digits and spaces, is counted
    /// at the ASCII rate.
    /// </summary>
    private static bool IsCjk(char ch)
    {
        return (ch >= 0x2E80 && ch <= 0x9FFF)      // CJK 统一汉字、日文、符号、标点
            || (ch >= 0xAC00 && ch <= 0xD7AF)      // 韩文
            || (ch >= 0xF900 && ch <= 0xFAFF)      // CJK 兼容
            || (ch >= 0xFE30 && ch <= 0xFE4F)      // CJK 兼容形式
            || (ch >= 0xFF00 && ch <= 0xFF60)      // 全角
            || (ch >= 0x20000 && ch <= 0x2EBEF);   // CJK 扩展 B-F
    }
}

using System.Collections.Generic;
using System.Threading;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>工具层 action card 收集槽位。
/// ChatOrchestrator 在生成轮内启用收集（per-turn AsyncLocal），工具执行中通过
/// <see cref="Add"/> 写入；本轮结束后由 Orchestrator 取出挂到 Message.Cards。
/// 嵌套 session 的 ToolDispatcher.ShouldSuppressCards == true 时不收集。</summary>
public static class EmbeddedActionCardCollector
{
    /// <summary>
    /// `AsyncLocal` flows into awaits and child tasks started after `BeginTurn`. Those flows share
    /// the same list by reference, so their `Add` calls land in it. A `BeginTurn` or `EndTurn` made
    /// inside a child flow does not reach the parent.
    /// </summary>
    private static readonly AsyncLocal<List<ActionCardItem>?> _cards = new();

    /// <summary>启用本轮收集（Orchestrator 在生成轮启动时调用）。</summary>
    public static void BeginTurn() => _cards.Value = new List<ActionCardItem>();

    /// <summary>本轮结束后取出已收集的卡片并停用收集（非生成轮/未启用时返回空列表）。</summary>
    public static List<ActionCardItem> EndTurn()
    {
        var r = _cards.Value ?? new List<ActionCardItem>();
        // After clearing, `Add` is a no-op until the next `BeginTurn`. Callers always get a list,
        // never null.
        _cards.Value = null;
        return r;
    }

    /// <summary>往当前轮收集一张卡片（未启用收集 → no-op）。</summary>
    public static void Add(string title, string label, string action, string path,
        string icon = "", string style = "")
    {
        var list = _cards.Value;
        if (list == null) return;
        list.Add(new ActionCardItem { Title = title, Label = label, Icon = icon, Action = action, Path = path, Style = style });
    }
}

/*
 * Keeps a fixed table from retired tool names to the consolidated tool that now covers them; for
 * example, citation_verify and citation_format both map to cite. It also offers two checks over
 * that table. IsLegacy reports whether a name is one of the retired keys. LegacyVisible reads the
 * LWT_LEGACY_TOOLS environment variable on every access and is true only when the value equals
 * "1". ToolResolver uses both checks: unless LegacyVisible is true, every tool whose id is a key
 * here is removed from the candidate list. The table is exposed only as a read-only view, and
 * lookups ignore letter case.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 工具合并的可见性切换（借鉴 Cline：合并多个专用工具为少数几个，减少上下文与调用决策）。
///
/// 已合并的旧工具默认不出现在工具清单里。
/// 通过 LWT_LEGACY_TOOLS=1 可恢复展示，排障与对比时使用。
/// </summary>
public static class ToolLegacyMap
{
    /// <summary>
    /// 已合并的旧工具名 → 总线工具名（大小写不敏感）。
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Replacements =
        new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // ── project ────────────────────────────────────────────────────────
            ["project_create"] = "project",
            ["project_list"] = "project",
            ["project_switch"] = "project",
            // ── skill ──────────────────────────────────────────────────────────
            ["create_skill"] = "skill_manage",
            ["read_skill"] = "skill_manage",
            ["edit_skill"] = "skill_manage",
            ["install_skill"] = "skill_install",
            ["uninstall_skill"] = "skill_install",
            ["reload_skills"] = "skill_install",
            // ── mcp ──────────────────────────────────────────────────────────
            ["mcp_service_add"] = "mcp",
            ["mcp_service_remove"] = "mcp",
            ["mcp_service_list"] = "mcp",
            ["mcp_configure_proxy"] = "mcp",
            ["mcp_start_chart"] = "mcp",
            // ── citation ───────────────────────────────────────────────────
            ["citation_search"] = "cite",
            ["citation_intelligent"] = "cite",
            ["citation_verify"] = "cite",
            ["citation_format"] = "cite",
            // ── formula ─────────────────────────────────────────────────────
            ["math_formula"] = "formula",
            ["insert_formula"] = "formula",
            ["extract_formulas"] = "formula",
            ["docx_replace_formulas"] = "formula",
            // ── kb ─────────────────────────────────────────────────────────
            ["search_kb"] = "kb_search",
            ["search_content"] = "kb_search",
            ["hybrid_search"] = "kb_search",
            ["kb_add_item"] = "kb_item",
            ["kb_update_item"] = "kb_item",
            ["kb_delete_item"] = "kb_item",
            ["kb_get_items"] = "kb_item",
            ["kb_add_tag"] = "kb_item",
            ["kb_add_relation"] = "kb_item",
            ["kb_import_file"] = "kb_item",
            // ── diagram ──────────────────────────────────────────────────
            ["display_diagram"] = "diagram",
            ["edit_diagram"] = "diagram",
            ["get_shape_library"] = "diagram",
            ["review_pending_diagrams"] = "diagram",
            // ── image ──────────────────────────────────────────────────────
            ["generate_image"] = "image",
            ["analyze_image"] = "image",
            // ── doc convert ───────────────────────────────────────────────
            ["markdown_to_word"] = "doc_convert",
            ["markdown_to_pptx"] = "doc_convert",
            ["markdown_to_xlsx"] = "doc_convert",
            ["docx_to_md"] = "doc_convert",
            ["format_convert"] = "doc_convert",
            // ── search ───────────────────────────────────────────────────
            ["web_search"] = "search",
            ["scholar_search"] = "search",
        };

    /// <summary>
    /// Blank or whitespace-only names return false before the lookup, so a null name never reaches
    /// ContainsKey. The dictionary uses OrdinalIgnoreCase, so "Web_Search" counts as legacy. "
    /// web_search" does not, because nothing trims the name first. Only keys are checked, so a
    /// consolidated name such as "cite" is never itself legacy.
    /// </summary>
    public static bool IsLegacy(string toolName) =>
        !string.IsNullOrWhiteSpace(toolName)
        && Replacements.ContainsKey(toolName);

    /// <summary>是否恢复展示已合并的旧工具（迁移排障用）。</summary>
    public static bool LegacyVisible =>
        string.Equals(
            System.Environment.GetEnvironmentVariable("LWT_LEGACY_TOOLS"),
            "1",
            System.StringComparison.OrdinalIgnoreCase);
}

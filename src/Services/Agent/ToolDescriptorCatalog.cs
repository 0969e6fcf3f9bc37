/*
 * Holds a fixed table of agent tool descriptors and answers name lookups against it. Each
 * descriptor pairs a canonical id with a category, an exposure tier, a minimum permission level
 * and optional alternate names. Two case-insensitive dictionaries, one keyed by id and one by
 * alias, are built once from the table when the class is first used. Lookups trim the incoming
 * name and try it as written against both maps, then strip a single leading tool_ prefix through
 * Normalize and try both maps again. GetLevel turns a lookup into a permission level with ReadOnly
 * as the default. GetOrFallback builds a fresh descriptor for unknown names, taking its category,
 * tier and permission from ToolExposureConfig and PermissionPolicy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// Tool 目录：单一数据源。
    /// 名称规范化仅在 <see cref="Normalize"/> / <see cref="TryGet"/> / <see cref="GetOrFallback"/> 中处理。
    /// </summary>
    public static class ToolDescriptorCatalog
    {
        /// <summary>
        /// Each row passes id, category, tier, minimum permission and aliases, in that order. Ids
        /// must stay unique ignoring case, and so must aliases. Both maps below are built with
        /// ToDictionary, which throws on a duplicate key. Because this happens during static
        /// initialization, one bad row makes the first use of any member fail with a type
        /// initialization error, and every later use fail too. Every alias listed here is the id
        /// with tool_ in front, which lets the first, unstripped lookup in TryGet succeed. Row
        /// order affects only what All returns, not lookups.
        /// </summary>
        private static readonly ToolDescriptor[] _all = new[]
        {
            new ToolDescriptor("academic_review", ToolCategory.Review, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_academic_review" }),
            new ToolDescriptor("agent", ToolCategory.General, ToolTier.Core, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("agent_parallel", ToolCategory.General, ToolTier.Core, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("ai_humanizer", ToolCategory.Writing, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_ai_humanizer" }),
            new ToolDescriptor("ai_topic_selection", ToolCategory.Writing, ToolTier.Common, PermissionLevel.ReadOnly, new[] { "tool_ai_topic_selection" }),
            new ToolDescriptor("analyze_image", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("ask_user", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, new[] { "tool_ask_user" }),
            new ToolDescriptor("batch_numbering", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, new[] { "tool_batch_numbering" }),
            new ToolDescriptor("check_environment", ToolCategory.System, ToolTier.System, PermissionLevel.ReadOnly, new[] { "tool_check_environment" }),
            new ToolDescriptor("citation_format", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_citation_format" }),
            new ToolDescriptor("citation_intelligent", ToolCategory.Writing, ToolTier.Common, PermissionLevel.ReadOnly, new[] { "tool_citation_intelligent" }),
            new ToolDescriptor("citation_search", ToolCategory.Writing, ToolTier.Common, PermissionLevel.ReadOnly, new[] { "tool_citation_search" }),
            new ToolDescriptor("citation_verify", ToolCategory.Writing, ToolTier.Common, PermissionLevel.ReadOnly, new[] { "tool_citation_verify" }),
            new ToolDescriptor("cite", ToolCategory.Writing, ToolTier.Common, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("config_get", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("create_skill", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("defense_simulation", ToolCategory.Review, ToolTier.Common, PermissionLevel.ReadOnly, new[] { "tool_defense_simulation" }),
            new ToolDescriptor("delete_memory", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("describe", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, new[] { "tool_describe" }),
            new ToolDescriptor("diagram", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("diagram_generation", ToolCategory.Diagram, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, new[] { "tool_diagram_generation" }),
            new ToolDescriptor("disable_batch_mode", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("display_diagram", ToolCategory.Diagram, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("doc_convert", ToolCategory.Format, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("docx_edit", ToolCategory.Format, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("docx_replace_formulas", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("docx_to_md", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("edit_diagram", ToolCategory.Diagram, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("edit_skill", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("enable_batch_mode", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("enter_plan_mode", ToolCategory.General, ToolTier.Common, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("exit_plan_mode", ToolCategory.General, ToolTier.Common, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("export_memory", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, new[] { "tool_export_memory" }),
            new ToolDescriptor("extract_formulas", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("find_path", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("find_tools", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("format_convert", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("format_execute", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_format_execute" }),
            new ToolDescriptor("format_plan_create", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_format_plan_create" }),
            new ToolDescriptor("format_plan_validate", ToolCategory.Format, ToolTier.Common, PermissionLevel.ReadOnly, new[] { "tool_format_plan_validate" }),
            new ToolDescriptor("format_template_generate", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_format_template_generate" }),
            new ToolDescriptor("format_template_inspect", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_format_template_inspect" }),
            new ToolDescriptor("formula", ToolCategory.Format, ToolTier.Common, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("fs_cp", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_delete", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_edit", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_glob", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("fs_grep", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("fs_ls", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("fs_merge", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_mkdir", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_set_temp_base", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_mv", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_mv_batch", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_read", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("fs_section", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_versions", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("fs_write", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("generate_image", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("get_item", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("get_related_items", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("get_shape_library", ToolCategory.Diagram, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("get_stats", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("hybrid_search", ToolCategory.General, ToolTier.Common, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("image", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("insert_formula", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("insert_image", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("install_skill", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("kb_add_item", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_add_relation", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_add_tag", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_categorize", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_compile_wiki", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_create_wiki", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_delete_credential", ToolCategory.General, ToolTier.Advanced, PermissionLevel.FullAccess, System.Array.Empty<string>()),
            new ToolDescriptor("kb_delete_item", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_delete_items", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_edit_wiki", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_extract_references", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_get_categories", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("kb_get_items", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("kb_get_tags", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("kb_import_file", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_item", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("kb_list_credentials", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("kb_reveal_credential", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("kb_search", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("kb_store_credential", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("kb_summarize", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_update_item", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("kb_update_items", ToolCategory.General, ToolTier.Advanced, PermissionLevel.KnowledgeWrite, System.Array.Empty<string>()),
            new ToolDescriptor("list_category", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("list_images", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("list_memory", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("list_table_styles", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("literature_review", ToolCategory.Writing, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_literature_review" }),
            new ToolDescriptor("markdown_to_pptx", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_markdown_to_pptx" }),
            new ToolDescriptor("markdown_to_word", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_markdown_to_word" }),
            new ToolDescriptor("markdown_to_xlsx", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_markdown_to_xlsx" }),
            new ToolDescriptor("math_formula", ToolCategory.Format, ToolTier.Common, PermissionLevel.ReadOnly, new[] { "tool_math_formula" }),
            new ToolDescriptor("mcp", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("mcp_configure_proxy", ToolCategory.System, ToolTier.System, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("mcp_service_add", ToolCategory.System, ToolTier.System, PermissionLevel.SystemAccess, new[] { "tool_mcp_service_add" }),
            new ToolDescriptor("mcp_service_list", ToolCategory.System, ToolTier.System, PermissionLevel.SystemAccess, new[] { "tool_mcp_service_list" }),
            new ToolDescriptor("mcp_service_remove", ToolCategory.System, ToolTier.System, PermissionLevel.SystemAccess, new[] { "tool_mcp_service_remove" }),
            new ToolDescriptor("mcp_start_chart", ToolCategory.System, ToolTier.System, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("notebook_edit", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("open_feature_page", ToolCategory.System, ToolTier.System, PermissionLevel.ReadOnly, new[] { "tool_open_feature_page" }),
            new ToolDescriptor("open_wiki_page", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("paper_review", ToolCategory.Review, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_paper_review" }),
            new ToolDescriptor("plagiarism_check", ToolCategory.Review, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_plagiarism_check" }),
            new ToolDescriptor("pptx_edit", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, new[] { "tool_pptx_edit" }),
            new ToolDescriptor("project", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("project_create", ToolCategory.General, ToolTier.Common, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("project_list", ToolCategory.General, ToolTier.Common, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("project_switch", ToolCategory.General, ToolTier.Common, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("temp_outputs_migrate", ToolCategory.General, ToolTier.Common, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("purge_memory", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, new[] { "tool_purge_memory" }),
            new ToolDescriptor("read_image_text", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("read_skill", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("recall_memory", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("reload_skills", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("restore_memory", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("review_pending_diagrams", ToolCategory.Diagram, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("run_python", ToolCategory.General, ToolTier.Advanced, PermissionLevel.FullAccess, System.Array.Empty<string>()),
            new ToolDescriptor("run_script", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("save_memory", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("schedule_add", ToolCategory.System, ToolTier.System, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("schedule_list", ToolCategory.System, ToolTier.System, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("schedule_remove", ToolCategory.System, ToolTier.System, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("scholar_search", ToolCategory.Writing, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("search", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("search_content", ToolCategory.General, ToolTier.Common, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("search_kb", ToolCategory.General, ToolTier.Common, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("skill", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("skill_install", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("skill_manage", ToolCategory.General, ToolTier.Common, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("sleep", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("spill_read", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("style_table", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("summarize_topic", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("synthesize", ToolCategory.General, ToolTier.Core, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("table_convert", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_table_convert" }),
            new ToolDescriptor("todo_read", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("todo_write", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("tool_call", ToolCategory.General, ToolTier.Core, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("uninstall_skill", ToolCategory.General, ToolTier.Advanced, PermissionLevel.SystemAccess, System.Array.Empty<string>()),
            new ToolDescriptor("verify_content", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("web_download", ToolCategory.General, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, System.Array.Empty<string>()),
            new ToolDescriptor("web_fetch", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("web_search", ToolCategory.General, ToolTier.Advanced, PermissionLevel.ReadOnly, System.Array.Empty<string>()),
            new ToolDescriptor("word_format", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_word_format" }),
            new ToolDescriptor("word_translation", ToolCategory.Format, ToolTier.Common, PermissionLevel.WorkspaceWrite, new[] { "tool_word_translation" }),
            new ToolDescriptor("xlsx_edit", ToolCategory.Format, ToolTier.Advanced, PermissionLevel.WorkspaceWrite, new[] { "tool_xlsx_edit" }),
        };

        /// <summary>
        /// Static fields initialize in textual order, so this map must stay below _all; moved above
        /// it, the initializer would read a null array. OrdinalIgnoreCase makes "Fs_Read" and
        /// "fs_read" resolve to the same row. It also means two ids that differ only in letter case
        /// count as duplicates and throw here.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ToolDescriptor> _byId =
            _all.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Flattens every (alias, descriptor) pair across the whole table into one map. Rows with
        /// an empty alias array add nothing. This map is separate from _byId, so an alias spelled
        /// like another tool's id would not throw here. TryGet checks _byId first, so the id would
        /// win.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ToolDescriptor> _byAlias =
            _all.SelectMany(d => d.Aliases.Select(a => (a, d)))
                .ToDictionary(x => x.a, x => x.d, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Exposes the backing table itself in declaration order, typed as a read-only list. It
        /// holds only registered descriptors and never the ones GetOrFallback creates on demand.
        /// </summary>
        public static IReadOnlyList<ToolDescriptor> All => _all;

        /// <summary>
        /// 标准化工具名：去首尾空白，去掉 <c>tool_</c> 前缀（唯一规范化入口）。
        /// 不对整条标识符做 TrimStart，避免吃掉本无 tool_ 前缀、或含连续 tool_ 的名称。
        /// </summary>
        public static string Normalize(string name)
        {
            // Null, empty and whitespace-only input all normalize to the empty string rather than
            // null. Callers can therefore compare the result or test its length without a null
            // check; GetOrFallback relies on this.
            if (string.IsNullOrWhiteSpace(name)) return "";
            // Trims before the prefix test, so "  tool_describe " still loses its prefix and comes
            // back as "describe".
            var v = name.Trim();
            // The prefix test ignores case, so "TOOL_Describe" becomes "Describe" and the
            // remainder keeps its original case. tool_call is exempt because it is itself a
            // registered id; stripping it would give "call", which the table does not hold. The
            // exemption is an exact match only, so "tool_call_x" still becomes "call_x". Only one
            // prefix is removed: "tool_tool_x" gives "tool_x", and "tool_" alone gives the empty
            // string.
            if (v.StartsWith("tool_", StringComparison.OrdinalIgnoreCase)
                && !v.Equals("tool_call", StringComparison.OrdinalIgnoreCase))
                return v.Substring(5);
            // Names without the prefix come back trimmed but otherwise unchanged, case included,
            // whether or not they are registered.
            return v;
        }

        /// <summary>查找已注册名或别名；未注册返回 null。</summary>
        public static ToolDescriptor? TryGet(string name)
        {
            // Null or blank input returns null before either dictionary is touched; a dictionary
            // lookup with a null key would throw ArgumentNullException.
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Neither map trims its keys, so trimming here is what lets " fs_read " match the
            // fs_read row.
            var trimmed = name.Trim();

            // The trimmed name is tried as written before normalizing, so registered names that
            // begin with tool_ match directly. For example, tool_call is found here and never
            // reaches Normalize.
            if (_byId.TryGetValue(trimmed, out var d)) return d;
            // Catches listed aliases in any letter case. For example, "TOOL_ASK_USER" resolves to
            // the ask_user row through the case-insensitive alias map.
            if (_byAlias.TryGetValue(trimmed, out var d2)) return d2;

            // A second pass handles names that carry tool_ but are not listed as aliases. For
            // example, "tool_agent" misses both maps above, normalizes to "agent" and is then
            // found by id.
            var normalized = Normalize(trimmed);
            // Normalize keeps the remainder's case, so a lookup that ignores case is still needed
            // here: "tool_FS_READ" becomes "FS_READ" and matches fs_read.
            if (_byId.TryGetValue(normalized, out d)) return d;
            // The alias map is checked again after stripping. This resolves a doubled prefix:
            // "tool_tool_ask_user" normalizes to "tool_ask_user", which is a listed alias of
            // ask_user.
            if (_byAlias.TryGetValue(normalized, out d2)) return d2;

            // Only names that fail all four lookups reach here. No exception is raised; callers
            // tell a miss apart by the null result.
            return null;
        }

        /// <summary>
        /// Unregistered, null or blank names map to ReadOnly. This path does not call
        /// PermissionPolicy.InferLevel, which GetOrFallback uses for the same case. For a
        /// registered name, such as the alias "tool_run_python", the result is the row's minimum
        /// permission, here FullAccess.
        /// </summary>
        public static PermissionLevel GetLevel(string name) =>
            TryGet(name)?.MinPermission ?? PermissionLevel.ReadOnly;

        /// <summary>
        /// 未注册工具的降级描述符。
        /// </summary>
        public static ToolDescriptor GetOrFallback(string name)
        {
            // The full TryGet search runs first, covering ids, aliases and tool_-prefixed forms.
            var direct = TryGet(name);
            // A registered name returns the shared catalog instance, so repeated calls for the
            // same tool yield the same object.
            if (direct != null) return direct;

            // Null becomes an empty string here because TryGet already returned null for it and
            // the steps below call Trim and Length directly. The trimmed form is kept separately
            // from the normalized one so it can become an alias below.
            var trimmed = (name ?? "").Trim();
            var norm = Normalize(trimmed);
            // A blank name, or a bare "tool_" in any case, normalizes to empty. The fallback id
            // then becomes the literal "unknown", so a fallback descriptor always has a non-empty
            // id.
            if (norm.Length == 0) norm = "unknown";

            // Category and tier come from ToolExposureConfig, keyed by the normalized id rather
            // than the raw input. "tool_foo" and "foo" are therefore classified the same way.
            var (cat, tier) = ToolExposureConfig.GetClassification(norm);
            // The caller's spelling is kept as an alias only when it differs from the resulting
            // id. For example, "tool_foo" yields id "foo" with alias "tool_foo", while "foo"
            // yields no aliases. The length check stops blank input, whose id became "unknown",
            // from adding an empty alias. A bare "tool_" gives id "unknown" with alias "tool_".
            var aliases = trimmed.Length > 0 && !trimmed.Equals(norm, StringComparison.OrdinalIgnoreCase)
                ? new[] { trimmed }
                : System.Array.Empty<string>();

            // Permission comes from PermissionPolicy.InferLevel on the normalized id. The
            // descriptor is built fresh on every call and never added to _byId or _byAlias. As a
            // result, All does not list it, two calls return different instances, and a later
            // TryGet or GetLevel for the same name still treats it as unregistered.
            return new ToolDescriptor(norm, cat, tier, PermissionPolicy.InferLevel(norm), aliases);
        }
    }
}

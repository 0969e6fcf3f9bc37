/*
 * Cross-checks tool descriptors, the tool catalog and handler names, and returns readable problem
 * messages. Each descriptor must resolve to a catalog entry, directly, through an alias or with a
 * "tool_" prefix, unless it is marked legacy. Each handler name needs a descriptor unless the
 * catalog marks it as an external MCP tool. Each non-MCP catalog entry needs a descriptor. The
 * startup entry point rebuilds the catalog before validating and reports only a count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 工具契约校验：descriptor ↔ catalog ↔ handler 三方一致。
    /// </summary>
    public static class ToolContractValidator
    {
        public static IReadOnlyList<string> Validate(IEnumerable<string>? handledTools = null)
        {
            var issues = new List<string>();
            var catalog = ToolCatalog.Instance;

            // 检查 1：所有 descriptor 有 catalog 执行体
            foreach (var d in ToolDescriptorCatalog.All)
            {
                var spec = ResolveSpec(catalog, d);
                if (spec is null)
                {
                    if (!ToolLegacyMap.IsLegacy(d.Id))
                        issues.Add($"descriptor 无执行体: {d.Id}");
                }
            }

            // 检查 2：handledTools 中有 descriptor
            if (handledTools is not null)
            {
                foreach (var name in handledTools)
                {
                    var d = ToolDescriptorCatalog.TryGet(name);
                    if (d is null)
                    {
                        // A name the catalog does not know gives a null source, which is not
                        // McpExternal, so it is reported.
                        var spec = catalog.Resolve(name);
                        if (spec?.Source != ToolSource.McpExternal)
                            issues.Add($"handler 工具无 descriptor: {name}");
                    }
                }
            }

            // 检查 3：catalog 中有 descriptor（内置工具）
            foreach (var spec in catalog.All)
            {
                // External MCP tools have no local descriptor, so they are skipped.
                if (spec.Source == ToolSource.McpExternal)
                    continue;
                var d = ToolDescriptorCatalog.TryGet(spec.Id);
                if (d is null)
                    issues.Add($"catalog 工具无 descriptor: {spec.Id}");
            }

            // An empty list means all three checks passed; messages follow check order, and one
            // tool can appear in more than one check.
            return issues;
        }

        public static int ValidateAtStartup()
        {
            int issueCount;
            try
            {
                // The catalog is rebuilt first so validation sees current entries.
                ToolCatalog.Instance.Rebuild();
                var issues = Validate(ChatAgentToolService.GetHandledToolNames());
                issueCount = issues.Count;
            }
            catch (Exception)
            {
                // Any exception from rebuilding or validating is swallowed, and -1 tells it apart
                // from a real issue count.
                issueCount = -1;
            }

            return issueCount;
        }

        /// <summary>
        /// Tries the id, then each alias in order, and returns the first hit. It finally tries the
        /// id with a "tool_" prefix, e.g. "fs_read" becomes "tool_fs_read". When the id already has
        /// the prefix, the last lookup repeats the first.
        /// </summary>
        private static ToolSpec? ResolveSpec(IToolCatalog catalog, ToolDescriptor descriptor)
        {
            var spec = catalog.Resolve(descriptor.Id);
            if (spec is not null)
                return spec;

            foreach (var alias in descriptor.Aliases)
            {
                var r = catalog.Resolve(alias);
                if (r is not null)
                    return r;
            }

            var withPrefix = descriptor.Id.StartsWith("tool_", StringComparison.OrdinalIgnoreCase)
                ? descriptor.Id
                : "tool_" + descriptor.Id;
            return catalog.Resolve(withPrefix);
        }
    }
}

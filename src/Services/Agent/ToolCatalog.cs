using System;
using System.Collections.Generic;
using System.Linq;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.MCP;
using AcademicPaperAssistant.Services.Agent.Tools;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Unified tool catalog.
///
/// Projects the existing sources of tool truth — formatting specs, the handler
/// registrations of <see cref="ChatAgentToolService.ToolHandlers"/>, the definitions of
/// <see cref="ChatAgentToolService.GetToolDefinitions()"/>, and enabled external MCP
/// (<see cref="ExternalMcpManager.ActiveClients"/>) — into <see cref="ToolSpec"/>, exposed
/// by <see cref="IToolCatalog"/>.
///
/// <para><b>Lazy build, not a static constructor</b>: a static constructor that failed would
/// poison the type for the process lifetime. Instead <see cref="All"/>/<see cref="Resolve"/>
/// build on first access; a build exception leaves the catalog un-built so the next access
/// retries.</para>
/// </summary>
public sealed class ToolCatalog : IToolCatalog
{
    /// <summary>
    /// One shared instance per process; the private constructor blocks any others.
    /// </summary>
    public static ToolCatalog Instance { get; } = new();

    private readonly object _lock = new();
    private bool _built;
    private bool _buildFailed;
    /// <summary>
    /// Ids and aliases compare case-insensitively, so "Search" and "search" collide.
    /// </summary>
    private readonly Dictionary<string, ToolSpec> _byId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _aliasToId = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _conflicts = new();

    private ToolCatalog() { }

    /// <summary>Every registered unique tool. Builds on first access.</summary>
    public IReadOnlyList<ToolSpec> All
    {
        // Returns a copy, so callers never see a later Rebuild mutate the list they hold.
        get { EnsureBuilt(); lock (_lock) return _byId.Values.ToList(); }
    }

    /// <summary>
    /// Id/alias collisions recorded during the build (e.g. a formatting spec shadowed by
    /// a same-named handler registration). Kept non-fatal on purpose: the first
    /// registration stays executable while the collision is still exposed.
    /// </summary>
    public IReadOnlyList<string> Conflicts
    {
        get { EnsureBuilt(); lock (_lock) return _conflicts.ToList(); }
    }

    /// <summary>
    /// Drops the current snapshot and rebuilds. Call when the external MCP enabled set
    /// may have changed.
    /// </summary>
    public void Rebuild()
    {
        lock (_lock)
        {
            // A rebuild that fails leaves the catalog empty and un-built, so the next access
            // retries.
            _built = false;
            _byId.Clear();
            _aliasToId.Clear();
            _conflicts.Clear();
        }
        EnsureBuilt();
    }

    // ---------------------------------------------------------------- build

    private void EnsureBuilt()
    {
        // Unlocked fast path; the check is repeated under the lock so only one thread builds.
        if (_built) return;
        lock (_lock)
        {
            if (_built) return;
            // Clearing again discards entries left by an earlier attempt that failed partway.
            _byId.Clear();
            _aliasToId.Clear();
            _conflicts.Clear();
            _buildFailed = false;
            BuildFromLegacy();
            if (!_buildFailed) _built = true;
        }
    }

    private void BuildFromLegacy()
    {
        try
        {
            var formattingSpecs = FormattingToolSpecs.CreateAll();
            var formattingNames = formattingSpecs.Select(spec => spec.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // These names are used only to tag step-3 tools as external MCP.
            var externalMcpNames = ExternalMcpManager.Instance.ActiveClients
                .SelectMany(client => client.DiscoveredTools.Select(tool => tool.Name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // 1. Formatting specs first — they win on name collisions. Specs with an
            //    invalid parameter schema are left out.
            foreach (var spec in formattingSpecs)
            {
                // Validate returns null when there is no error; formatting specs with a bad schema
                // are not registered.
                if (ToolSchemaValidator.Validate(spec.ParametersSchema) == null)
                    Register(spec);
            }

            // 2. Handler registrations — descriptors and real executors.
            var handlerRegisteredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var handler in ChatAgentToolService.ToolHandlers)
            {
                foreach (var reg in handler.Registrations)
                {
                    // The wire name becomes the id; the descriptor Id is kept only as display name
                    // and alias.
                    var def = reg.Definition; // registration is the wire-format truth
                    var name = def.Function?.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    handlerRegisteredNames.Add(name);
                    var d = reg.Descriptor;
                    var aliases = new List<string>(d.Aliases);
                    if (!d.Id.Equals(name, StringComparison.OrdinalIgnoreCase))
                        aliases.Add(d.Id);
                    // Blank aliases, aliases equal to the id, and duplicates are dropped so
                    // Register does not log self-conflicts.
                    aliases = aliases
                        .Where(a => !string.IsNullOrWhiteSpace(a) && !a.Equals(name, StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    var handlerName = name;
                    // A handler name equal to an already registered formatting id is refused here
                    // and recorded in Conflicts.
                    Register(new ToolSpec
                    {
                        Id = name,
                        Aliases = aliases.ToArray(),
                        DisplayName = d.Id,
                        Description = def.Function.Description ?? "",
                        ParametersSchema = def.Function.Parameters
                            ?? new { type = "object", properties = new { }, required = Array.Empty<string>() },
                        Source = ToolSource.Internal,
                        Category = d.Category,
                        Tier = d.Tier,
                        MinPermission = d.MinPermission,
                        DirectExecute = true,
                        Execute = (json, provider, ct) => handler.ExecuteAsync(
                            handlerName,
                            ChatAgentToolService.ParseArgumentsForTool(json),
                            provider,
                            ct),
                    });
                }
            }

            // 3. Everything else visible to the model but not handler-backed, including
            //    enabled external MCP tools.
            foreach (var def in ChatAgentToolService.GetToolDefinitions())
            {
                var name = def.Function?.Name;
                // formattingNames includes specs that failed validation, so those names are not
                // registered from this step either.
                if (string.IsNullOrWhiteSpace(name) || handlerRegisteredNames.Contains(name) || formattingNames.Contains(name))
                    continue; // already registered above
                var (category, tier) = ToolExposureConfig.GetClassification(name);
                var aliases = new List<string>();
                // The alias toggles the tool_ prefix: "tool_read" gets alias "read", and "read"
                // gets alias "tool_read".
                if (name.StartsWith("tool_", StringComparison.OrdinalIgnoreCase))
                    aliases.Add(name[5..]);
                else
                    aliases.Add("tool_" + name);
                Register(new ToolSpec
                {
                    Id = name,
                    Aliases = aliases.ToArray(),
                    DisplayName = name,
                    Description = def.Function.Description ?? "",
                    ParametersSchema = def.Function.Parameters
                        ?? new { type = "object", properties = new { }, required = Array.Empty<string>() },
                    Source = externalMcpNames.Contains(name) ? ToolSource.McpExternal : ToolSource.Internal,
                    Category = category,
                    Tier = tier,
                    MinPermission = PermissionPolicy.GetDefaultToolLevel(name),
                    // Not direct-executed: these run through the general tool service.
                    Execute = (args, provider, ct) => ChatAgentToolService.ExecuteAsync(name, args, provider, ct),
                });
            }
        }
        catch (Exception)
        {
            // Never throw into a chat turn; leave the catalog un-built so the next access
            // retries.
            _buildFailed = true;
        }
    }

    public void Register(ToolSpec spec)
    {
        // A null spec or blank id is ignored and recorded nowhere.
        if (spec == null || string.IsNullOrWhiteSpace(spec.Id)) return;
        lock (_lock)
        {
            // On a duplicate id, none of the second spec's aliases are added either.
            if (_byId.ContainsKey(spec.Id))
            {
                _conflicts.Add($"duplicate id: {spec.Id}");
                return; // first definition wins; a silent overwrite would hide a real collision
            }
            _byId[spec.Id] = spec;
            foreach (var a in spec.Aliases)
            {
                if (string.IsNullOrWhiteSpace(a)) continue;
                // An alias already owned by another id keeps its first owner. Re-adding an alias
                // for the same id does nothing.
                if (_aliasToId.TryGetValue(a, out var existing) && !existing.Equals(spec.Id, StringComparison.OrdinalIgnoreCase))
                    _conflicts.Add($"alias '{a}' -> {existing} / {spec.Id}");
                else
                    _aliasToId[a] = spec.Id;
            }
        }
    }

    public ToolSpec? Resolve(string? idOrAlias)
    {
        EnsureBuilt();
        if (string.IsNullOrWhiteSpace(idOrAlias)) return null;
        // An exact id match wins over any alias with the same text.
        if (_byId.TryGetValue(idOrAlias, out var direct)) return direct;
        if (_aliasToId.TryGetValue(idOrAlias, out var id) && _byId.TryGetValue(id, out direct)) return direct;
        return null;
    }

    /// <summary>Resolves a batch of names to canonical ids; unknown names are dropped.</summary>
    public HashSet<string> NormalizeNames(IEnumerable<string> names)
    {
        EnsureBuilt();
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Several aliases of one tool collapse to one id, so the set can be smaller than the
        // input.
        foreach (var n in names)
        {
            var spec = Resolve(n);
            if (spec != null) set.Add(spec.Id);
        }
        return set;
    }

    /// <summary>Keyword retrieval over the catalog (folded over <see cref="ToolSearchIndex"/>'s scoring).</summary>
    public IReadOnlyList<ToolSpec> Search(string? query, int topK = 10)
    {
        EnsureBuilt();
        var results = new List<ToolSpec>();
        // Asks for twice topK hits (10 asks for 20) to make up for hits that resolve to nothing or
        // to a spec already taken.
        foreach (var hit in ToolSearchIndex.Search(query, Math.Max(topK * 2, topK)))
        {
            var spec = Resolve(hit.Name);
            if (spec == null) continue;
            // Two hits can be aliases of the same spec; keep it once.
            if (results.Any(h => h.Id.Equals(spec.Id, StringComparison.OrdinalIgnoreCase))) continue;
            results.Add(spec);
            if (results.Count >= topK) break;
        }
        return results;
    }

    public IReadOnlyList<ToolDefinition> Schemas(Func<ToolSpec, bool>? filter = null)
        => All.Where(s => filter == null || filter(s)).Select(s => s.ToDefinition()).ToList();

    /// <summary>Registers an approved external MCP tool under a stable namespaced id.</summary>
    public void RegisterExternal(string server, string toolName, string description, object parametersSchema)
    {
        // Only the server part is slugged. Server "My Server!" with tool "read" gives id
        // "mcp.my_server.read". The bare tool name is the alias, so two servers exposing "read"
        // record an alias conflict and the first keeps it.
        var id = "mcp." + Slug(server) + "." + toolName;
        Register(new ToolSpec
        {
            Id = id,
            Aliases = new[] { toolName },
            DisplayName = server + ": " + toolName,
            Description = description,
            ParametersSchema = parametersSchema,
            Source = ToolSource.McpExternal,
            Category = ToolCategory.General,
            Tier = ToolTier.Advanced,
            RequiredMcp = server,
        });
    }

    private static string Slug(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        // Characters other than letters and digits become '_' and outer underscores are trimmed.
        // Non-ASCII letters are kept.
        var chars = value.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
        return new string(chars).Trim('_');
    }
}

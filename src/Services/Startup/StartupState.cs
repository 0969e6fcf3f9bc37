/*
 * Defines the JSON-persisted startup state and a static store that reads and writes it. The state
 * holds app-level flags, per-component cache entries keyed by id, and a short history of startup
 * timings. Load and Save serialize file access through one lock. An absent file, a read failure or
 * a schema other than 1 gives a fresh default object, so callers never receive null. Callers fetch
 * a component with GetComponent, change it, put it back with SetComponent, and must call Save for
 * anything to reach disk. IsFresh judges a cache entry by its status, an exact fingerprint match
 * and its age.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Startup;

/// <summary>
/// Persisted startup readiness state under DataDirConfig.BaseDirectory/startup_state.json.
/// </summary>
public sealed class StartupState
{
    /// <summary>
    /// Load throws away any file whose Schema is not 1, which resets all cached state.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string AppVersion { get; set; } = "";
    public bool FirstRunCompleted { get; set; }
    public DateTime? LastFullCheck { get; set; }
    public string DataDir { get; set; } = "";
    /// <summary>
    /// New instances use case-insensitive component ids.
    /// </summary>
    public Dictionary<string, StartupComponentState> Components { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<StartupTiming> StartupHistory { get; set; } = new();
}

/// <summary>One app startup duration sample; newest-first up to 20 entries.</summary>
public sealed class StartupTiming
{
    public DateTime At { get; set; }
    public long TotalMs { get; set; }
    public long OrchestratorMs { get; set; }
    public string Version { get; set; } = "";
}

public sealed class StartupComponentState
{
    public string Status { get; set; } = "unknown";
    /// <summary>
    /// IsFresh compares this in UTC. The default value is far in the past, so it always fails the
    /// TTL check.
    /// </summary>
    public DateTime CheckedAt { get; set; }
    public string Detail { get; set; } = "";
    /// <summary>Cache signature (file size+mtime or version hash).</summary>
    public string Fingerprint { get; set; } = "";
    /// <summary>Per-item cache, e.g. python module name -> "1".</summary>
    public Dictionary<string, string> Values { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public static class StartupStateStore
{
    /// <summary>
    /// Serializes Load and Save within this process. A caller's Load and its later Save are not
    /// atomic together, so whichever Save comes last wins.
    /// </summary>
    private static readonly object _ioLock = new();

    public static string FilePath => DataDirConfig.GetPath("startup_state.json");

    public static StartupState Load()
    {
        lock (_ioLock)
        {
            try
            {
                if (!File.Exists(FilePath))
                    return new StartupState();
                var json = File.ReadAllText(FilePath);
                var state = JsonSerializer.Deserialize<StartupState>(json);
                if (state == null || state.Schema != 1)
                    return new StartupState();
                // Guards against an explicit JSON null for Components, which the property
                // initializer does not cover.
                state.Components ??= new(StringComparer.OrdinalIgnoreCase);
                return state;
            }
            catch
            {
                return new StartupState();
            }
        }
    }

    public static void Save(StartupState state)
    {
        if (state == null) return;
        lock (_ioLock)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
                // The JSON goes to a temporary file first and is then swapped in, so the target is
                // replaced whole rather than left half-written.
                var tmp = FilePath + ".tmp";
                var json = JsonSerializer.Serialize(state, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(tmp, json);
                if (File.Exists(FilePath))
                    File.Replace(tmp, FilePath, null);
                else
                    File.Move(tmp, FilePath);
            }
            catch { /* best effort */ }
        }
    }

    public static StartupComponentState GetComponent(StartupState state, string id)
    {
        // A missing or null entry gives a detached default object with status "unknown", which
        // IsFresh treats as stale. Changes to it are kept only after SetComponent.
        if (state?.Components == null) return new StartupComponentState();
        if (!state.Components.TryGetValue(id, out var c) || c == null)
            return new StartupComponentState();
        c.Values ??= new(StringComparer.OrdinalIgnoreCase);
        return c;
    }

    public static void SetComponent(StartupState state, string id, StartupComponentState component)
    {
        state.Components ??= new(StringComparer.OrdinalIgnoreCase);
        state.Components[id] = component;
    }

    /// <summary>True if cache is still valid for the given fingerprint and TTL.</summary>
    public static bool IsFresh(
        StartupComponentState? component,
        string fingerprint,
        TimeSpan? ttl = null)
    {
        if (component == null || string.IsNullOrWhiteSpace(fingerprint))
            return false;
        if (component.Status != "ok")
            return false;
        if (!string.Equals(component.Fingerprint, fingerprint, StringComparison.Ordinal))
            return false;
        var useTtl = ttl ?? TimeSpan.FromDays(7);
        // Example: checked 6 days ago with the default 7-day TTL counts as fresh; checked 8 days
        // ago does not. The fingerprint comparison above is ordinal and case-sensitive.
        return DateTime.UtcNow - component.CheckedAt.ToUniversalTime() <= useTtl;
    }

    /// <summary>
    /// Reads the file again on every call.
    /// </summary>
    public static bool IsFirstRun() => !Load().FirstRunCompleted;

    public static void MarkFirstRunCompleted()
    {
        var s = Load();
        s.FirstRunCompleted = true;
        s.LastFullCheck = DateTime.UtcNow;
        Save(s);
    }

    /// <summary>Appends one startup timing sample, keeping the newest 20.</summary>
    public static void RecordStartup(long totalMs, long orchestratorMs)
    {
        try
        {
            var s = Load();
            s.StartupHistory ??= new List<StartupTiming>();
            s.StartupHistory.Insert(0, new StartupTiming
            {
                At = DateTime.UtcNow,
                TotalMs = Math.Max(0, totalMs),
                OrchestratorMs = Math.Max(0, orchestratorMs),
                Version = AppVersion
            });
            // New entries go in at index 0, so Take(20) keeps the 20 most recent; a 21st sample
            // drops the oldest.
            if (s.StartupHistory.Count > 20)
                s.StartupHistory = s.StartupHistory.Take(20).ToList();
            Save(s);
        }
        catch { /* best effort */ }
    }

    public static string AppVersion
    {
        get
        {
            try
            {
                var asm = typeof(StartupStateStore).Assembly;
                // Falls back to "0" when the assembly has no version. This string is part of every
                // fingerprint.
                return asm.GetName().Version?.ToString() ?? "0";
            }
            catch
            {
                return "0";
            }
        }
    }
}

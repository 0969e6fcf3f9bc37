/*
 * Builds fingerprint strings for the Python and Node executables and uses them to cache, in the
 * persisted "python_modules" startup component, which Python modules were found available. A
 * fingerprint combines the file path, size and last-write ticks with the assembly version, so
 * replacing the executable or upgrading the app changes it, and IsFresh then rejects older
 * entries. Only positive module results are stored. Lookups, stores and invalidation each load the
 * state file, act and save, and swallow any exception.
 */
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Startup;

/// <summary>
/// Environment fingerprint helpers shared by startup UI and tool services.
/// </summary>
public static class EnvironmentProbe
{
    /// <summary>
    /// Freshness window for cached module results, passed explicitly to IsFresh; it equals
    /// IsFresh's own default.
    /// </summary>
    private static readonly TimeSpan ModuleTtl = TimeSpan.FromDays(7);

    /// <summary>Hash based on python.exe path + size + mtime; changes when embedded Python upgrades.</summary>
    public static string PythonFingerprint(string? pythonExe = null)
    {
        var exe = string.IsNullOrWhiteSpace(pythonExe) ? PythonEnvironment.EmbeddedPythonExe : pythonExe;
        // Example shape: "python:<path>|1234|<ticks>|<version>". A missing file gives
        // "python:missing|<version>", which still compares equal from run to run.
        return FileFingerprint("python", exe) + "|" + StartupStateStore.AppVersion;
    }

    public static string NodeFingerprint()
    {
        var exe = Agent.SkillInstallerService.NodeExe;
        return FileFingerprint("node", exe) + "|" + StartupStateStore.AppVersion;
    }

    private static string FileFingerprint(string kind, string path)
    {
        try
        {
            // Missing or unreadable files give a fixed marker instead of throwing, so callers
            // always get a comparable string.
            if (!File.Exists(path))
                return kind + ":missing";
            var fi = new FileInfo(path);
            return $"{kind}:{path}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        }
        catch
        {
            return kind + ":error";
        }
    }

    /// <summary>Returns true only when the module is cached as available; false on cache miss/stale.</summary>
    public static bool TryGetCachedModule(string pythonExe, string module, out bool available)
    {
        available = false;
        try
        {
            var state = StartupStateStore.Load();
            var component = StartupStateStore.GetComponent(state, "python_modules");
            var fingerprint = PythonFingerprint(pythonExe);
            // The fingerprint belongs to the whole component, so a changed interpreter makes every
            // module entry miss at once.
            if (!StartupStateStore.IsFresh(component, fingerprint, ModuleTtl))
                return false;
            if (!component.Values.TryGetValue(module, out var value))
                return false;
            // Only "1" counts as available; any other value is a miss, and the out value stays
            // false.
            if (value != "1")
                return false;
            available = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void StoreModuleAvailable(string pythonExe, string module, bool available)
    {
        if (!available)
            return; // do not cache failures (user may install later)
        try
        {
            var state = StartupStateStore.Load();
            var component = StartupStateStore.GetComponent(state, "python_modules");
            component.Status = "ok";
            // Stamping the fingerprint and time on each store refreshes the TTL for the whole
            // component, not just this module.
            component.Fingerprint = PythonFingerprint(pythonExe);
            component.CheckedAt = DateTime.UtcNow;
            component.Values[module] = "1";
            StartupStateStore.SetComponent(state, "python_modules", component);
            StartupStateStore.Save(state);
        }
        catch { }
    }

    public static void InvalidateModules()
    {
        try
        {
            var state = StartupStateStore.Load();
            // Dropping the whole component makes every later TryGetCachedModule call miss until
            // StoreModuleAvailable writes again.
            state.Components.Remove("python_modules");
            StartupStateStore.Save(state);
        }
        catch { }
    }
}

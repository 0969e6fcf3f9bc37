using System.Runtime.CompilerServices;

namespace AcademicPaperAssistant.Tests;

/// <summary>
/// All tests share one temporary data directory, set before any test runs (DataDirConfig reads AP_DATA_DIR),
/// and the service container the program's start initializes.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AP_DATA_DIR")))
            Environment.SetEnvironmentVariable("AP_DATA_DIR", Directory.CreateTempSubdirectory("ap-data-").FullName);
        AppServiceProvider.Initialize();
        // This machine has no bundled runtimes: Node (the formula fallback) comes from the system, as the
        // settings page's "system" source chooses. The fallback probes once per process, so it is set first.
        new Models.RuntimeEnvironmentConfig { NodeSource = "system" }.Save();
    }
}

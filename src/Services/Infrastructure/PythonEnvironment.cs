using System;
using System.IO;

namespace AcademicPaperAssistant.Services.Infrastructure
{
    /// <summary>
    /// 内置 Python 运行时的位置（数据目录下的 python/）。
    /// Windows 为嵌入式 CPython（python.exe 在根目录）；其他系统为由系统 python3 建立的独立环境（bin/python3）。
    /// </summary>
    public static class PythonEnvironment
    {
        public static string EmbeddedPythonDir => DataDirConfig.GetPath("python");

        public static string EmbeddedPythonExe => OperatingSystem.IsWindows()
            ? Path.Combine(EmbeddedPythonDir, "python.exe")
            : Path.Combine(EmbeddedPythonDir, "bin", "python3");

        /// <summary>内置运行时存在则用它，否则用 PATH 上的解释器</summary>
        public static string ResolveExe() => File.Exists(EmbeddedPythonExe)
            ? EmbeddedPythonExe
            : (OperatingSystem.IsWindows() ? "python" : "python3");
    }
}

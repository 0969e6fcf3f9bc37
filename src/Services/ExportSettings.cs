/*
 * Persists Markdown-to-Word export options as indented JSON in the data directory. Load and
 * LoadSilent both go through Read and fall back to defaults on any failure, and differ only in
 * logging. Save writes the whole object back. JsonOptions is shared by reading and writing, so
 * excluded properties are neither saved nor restored from the file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Markdown 导出 Word 的排版设置，保存在数据目录的 markdown_export_settings.json，
    /// 由 ExportSettingsWindow 编辑，导出前转成 MarkdownToWordService.ExportOptions。
    /// </summary>
    public class ExportSettings : MarkdownToWordService.ExportOptions
    {
        /// <summary>BasePath（本次导出的稿件目录）与 ExportSessionId 属于单次导出，不写入设置文件。</summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers = { t => t.Properties.Where(p => p.Name is nameof(BasePath) or nameof(ExportSessionId)).ToList().ForEach(p => t.Properties.Remove(p)) }
            }
        };

        /// <summary>
        /// The path is computed on every access rather than cached.
        /// </summary>
        private static string SettingsPath => DataDirConfig.GetPath("markdown_export_settings.json");

        /// <summary>读取设置；文件损坏时记日志并回落到默认值。</summary>
        public static ExportSettings Load()
        {
            try
            {
                return Read();
            }
            catch (Exception ex)
            {
                LoggerService.LogError("markdown_export_settings_load", ex);
                return new ExportSettings();
            }
        }

        /// <summary>读取设置，不记日志（工具调用路径用）。</summary>
        public static ExportSettings LoadSilent()
        {
            try { return Read(); }
            catch { return new ExportSettings(); }
        }

        private static ExportSettings Read()
        {
            // A missing file gives defaults without an error, and a file holding JSON null also
            // gives defaults.
            if (!File.Exists(SettingsPath)) return new ExportSettings();
            return JsonSerializer.Deserialize<ExportSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new ExportSettings();
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            // The directory is created first so the first Save works on a fresh data directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
        }

        /// <summary>导出用的一份副本：导出过程改动选项（如补 BasePath）不回写到设置。</summary>
        public MarkdownToWordService.ExportOptions ToWordExportOptions() => (MarkdownToWordService.ExportOptions)MemberwiseClone();
    }
}

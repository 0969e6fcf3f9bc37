using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Markdown 导出 Word 的排版设置，保存在数据目录的 markdown_export_settings.json，
    /// 由 ExportSettingsWindow 编辑，导出前转成 MarkdownToWordService.ExportOptions。
    /// </summary>
    public class ExportSettings
    {
        public bool FirstLineIndent { get; set; } = true;
        public int IndentCharacters { get; set; } = 2;
        public string LineSpacing { get; set; } = "Single";
        public double SpacingBefore { get; set; } = 0.5;
        public double SpacingAfter { get; set; } = 0.5;
        public double Heading1SpacingBefore { get; set; } = 2;
        public double Heading1SpacingAfter { get; set; } = 1;
        public double Heading2SpacingBefore { get; set; } = 1;
        public double Heading2SpacingAfter { get; set; } = 0.5;
        public double Heading3SpacingBefore { get; set; } = 0.5;
        public double Heading3SpacingAfter { get; set; } = 0.5;
        public string Heading1FontName { get; set; } = "黑体";
        public double Heading1FontSize { get; set; } = 16;
        public bool Heading1Bold { get; set; } = true;
        public string Heading2FontName { get; set; } = "黑体";
        public double Heading2FontSize { get; set; } = 14;
        public bool Heading2Bold { get; set; } = true;
        public string Heading3FontName { get; set; } = "黑体";
        public double Heading3FontSize { get; set; } = 12;
        public bool Heading3Bold { get; set; } = true;
        public string BodyFontName { get; set; } = "宋体";
        public double BodyFontSize { get; set; } = 12;
        public string TableStyle { get; set; } = "Academic";
        public string TableFontName { get; set; } = "宋体";
        public double TableFontSize { get; set; } = 10.5;
        public bool TableHeaderBold { get; set; } = true;
        public bool PreferVectorGraphics { get; set; } = false;
        public bool RemoveExtraBlankLines { get; set; } = true;

        /// <summary>相对图片路径的基目录（本次导出的稿件目录），不保存。</summary>
        [JsonIgnore]
        public string? BasePath { get; set; }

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
            if (!File.Exists(SettingsPath)) return new ExportSettings();
            return JsonSerializer.Deserialize<ExportSettings>(File.ReadAllText(SettingsPath)) ?? new ExportSettings();
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }

        public MarkdownToWordService.ExportOptions ToWordExportOptions() => new()
        {
            BasePath = BasePath,
            FirstLineIndent = FirstLineIndent,
            IndentCharacters = IndentCharacters,
            LineSpacing = LineSpacing,
            SpacingBefore = SpacingBefore,
            SpacingAfter = SpacingAfter,
            Heading1SpacingBefore = Heading1SpacingBefore,
            Heading1SpacingAfter = Heading1SpacingAfter,
            Heading2SpacingBefore = Heading2SpacingBefore,
            Heading2SpacingAfter = Heading2SpacingAfter,
            Heading3SpacingBefore = Heading3SpacingBefore,
            Heading3SpacingAfter = Heading3SpacingAfter,
            Heading1FontName = Heading1FontName,
            Heading1FontSize = Heading1FontSize,
            Heading1Bold = Heading1Bold,
            Heading2FontName = Heading2FontName,
            Heading2FontSize = Heading2FontSize,
            Heading2Bold = Heading2Bold,
            Heading3FontName = Heading3FontName,
            Heading3FontSize = Heading3FontSize,
            Heading3Bold = Heading3Bold,
            BodyFontName = BodyFontName,
            BodyFontSize = BodyFontSize,
            TableStyle = TableStyle,
            TableFontName = TableFontName,
            TableFontSize = TableFontSize,
            TableHeaderBold = TableHeaderBold,
            PreferVectorGraphics = PreferVectorGraphics,
            RemoveExtraBlankLines = RemoveExtraBlankLines,
        };
    }
}

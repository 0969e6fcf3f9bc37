/*
 * Stores citation marker options as strings and flags in a JSON file in the data directory, and
 * turns the bracket setting into the literal characters placed around citation numbers. Load
 * returns a new instance on each call, with defaults when the file is missing or unreadable. Save
 * ignores all errors.
 */
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 引用格式设置模型
    /// </summary>
    public class CitationFormatSettings
    {
        /// <summary>
        /// 标记样式：None, Superscript (上标), Italic (斜体)
        /// </summary>
        public string MarkerStyle { get; set; } = "Superscript";

        /// <summary>
        /// 括号类型：Square ([]), Round (()), ChineseAngle (【】), None (无括号)
        /// </summary>
        public string BracketType { get; set; } = "Square";

        /// <summary>
        /// 编号顺序：ByAppearance (按出现顺序), AlphabeticalByAuthor (按作者字母排序)
        /// </summary>
        public string NumberOrdering { get; set; } = "ByAppearance";

        /// <summary>
        /// 是否压缩连续引用
        /// </summary>
        public bool CompressConsecutive { get; set; } = true;

        /// <summary>
        /// 连续引用连接符
        /// </summary>
        public string ConsecutiveConnector { get; set; } = "-";

        /// <summary>
        /// 是否统一格式（统一括号和上下标）
        /// </summary>
        public bool UnifyMarkers { get; set; } = true;

        /// <summary>
        /// Only the exact string "None" turns brackets off. Any other value, including unknown or
        /// differently cased text, counts as using brackets.
        /// </summary>
        public bool UseBrackets => BracketType != "None";

        private static readonly string _settingsPath = DataDirConfig.GetPath("citation_format_settings.json");

        public static CitationFormatSettings Load()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    string json = File.ReadAllText(_settingsPath);
                    return JsonSerializer.Deserialize<CitationFormatSettings>(json) ?? new CitationFormatSettings();
                }
            }
            catch { }
            return new CitationFormatSettings();
        }

        public void Save()
        {
            try
            {
                string? dir = Path.GetDirectoryName(_settingsPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_settingsPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Matching is case-sensitive. Example: "Round" gives "(" while "round" falls to the
        /// default "[".
        /// </summary>
        public string GetLeftBracket()
        {
            return BracketType switch
            {
                "Round" => "(",
                "ChineseAngle" => "【",
                "None" => "",
                _ => "[",
            };
        }

        /// <summary>
        /// This must stay in step with GetLeftBracket so that every BracketType value yields a
        /// matching pair, including the square-bracket default for unknown values.
        /// </summary>
        public string GetRightBracket()
        {
            return BracketType switch
            {
                "Round" => ")",
                "ChineseAngle" => "】",
                "None" => "",
                _ => "]",
            };
        }

        /// <summary>
        /// Uses an exact, case-sensitive comparison; "Italic", "None" and any other value are
        /// treated as not superscript.
        /// </summary>
        public bool IsSuperscript => MarkerStyle == "Superscript";
    }
}

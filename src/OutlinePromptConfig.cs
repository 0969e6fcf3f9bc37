using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 论文大纲优化配置（API 与提示词），保存在数据目录 outline_prompt_config.json。
    /// </summary>
    public class OutlinePromptConfig
    {
        public OutlineApiConfig ApiConfig { get; set; } = new();

        public string SystemPrompt { get; set; } = "你是一名学术论文写作导师，擅长梳理论文结构并给出可执行的大纲修改建议。";

        /// <summary>{outline} 处填入待优化的大纲。</summary>
        public string OutlineOptimizationTemplate { get; set; } =
            "请优化以下论文大纲，使章节层次清晰、逻辑连贯、各级标题表述规范，并保持原有研究主题：\n\n{outline}";

        private static string ConfigPath => DataDirConfig.GetPath("outline_prompt_config.json");

        /// <summary>A missing or unreadable file gives the defaults.</summary>
        public static OutlinePromptConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                    return JsonSerializer.Deserialize<OutlinePromptConfig>(File.ReadAllText(ConfigPath)) ?? new OutlinePromptConfig();
            }
            catch { }
            return new OutlinePromptConfig();
        }

        /// <summary>Write failures are thrown, so the window can report them.</summary>
        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>大纲优化使用的 API 配置</summary>
    public class OutlineApiConfig
    {
        public string ApiUrl { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public string Model { get; set; } = "";
        public double Temperature { get; set; } = 0.7;
        public int MaxTokens { get; set; } = 2000;
        public int TimeoutSeconds { get; set; } = 60;
        public bool EnableStreaming { get; set; } = true;
        public int ConcurrentRequests { get; set; } = 3;
    }
}

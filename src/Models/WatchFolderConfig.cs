/*
 * Holds the settings for a watched knowledge folder and stores them as JSON at a path from
 * DataDirConfig. Load reads and deserializes that file. When the file is absent or unreadable, it
 * returns a new config pointing at the knowledge_base data directory. Save writes the whole object
 * back while holding a lock on SyncRoot. AllowedExtensions and SyncRoot are left out of the JSON,
 * so every load starts again from the default extension list.
 */
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.Features;
using System.Linq;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Models
{
    public class WatchFolderConfig
    {
        public bool IsEnabled { get; set; }

        public string FolderPath { get; set; } = "";

        public string ScopeKey { get; set; } = "academic";

        /// <summary>默认监控的扩展名白名单，来自知识库入库允许的扩展名</summary>
        public static readonly string[] DefaultAllowedExtensionList = KnowledgeConstants.IngestAllowedExtensions.ToArray();

        [System.Text.Json.Serialization.JsonIgnore]
        public List<string> AllowedExtensions { get; set; } = new List<string>(DefaultAllowedExtensionList);

        public Dictionary<string, string> FileHashes { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> FileMeta { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, long> FileItemMap { get; set; } = new Dictionary<string, long>();

        public string PurgedWhitelistFingerprint { get; set; } = "";

        [System.Text.Json.Serialization.JsonIgnore]
        public object SyncRoot { get; } = new object();

        private static string DefaultPath => DataDirConfig.GetPath("knowledge_base");

        public static WatchFolderConfig Load()
        {
            string configPath = GetConfigPath();
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    var config = JsonSerializer.Deserialize<WatchFolderConfig>(json);
                    // A file holding JSON null gets a default config here without its directory
                    // being created, unlike the fallback below.
                    if (config == null) return new WatchFolderConfig { FolderPath = DefaultPath };
                    return config;
                }
                catch { }
            }
            // 配置不存在或损坏：默认监控数据目录（数据目录下的 knowledge_base）
            string path = DefaultPath;
            // A failure to create the directory is ignored, and the path is returned either way.
            try { Directory.CreateDirectory(path); } catch { }
            return new WatchFolderConfig { FolderPath = path };
        }

        /// <summary>
        /// Unlike Load, failures here are not caught and reach the caller.
        /// </summary>
        public void Save()
        {
            lock (SyncRoot)
            {
                // Creates the parent folder first, because File.WriteAllText throws when the
                // directory does not exist.
                Directory.CreateDirectory(Path.GetDirectoryName(GetConfigPath())!);
                File.WriteAllText(GetConfigPath(), JsonSerializer.Serialize(this));
            }
        }

        private static string GetConfigPath()
        {
            return DataDirConfig.GetPath("watch_folder_config.json");
        }
    }
}

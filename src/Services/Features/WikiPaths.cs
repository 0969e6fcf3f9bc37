/*
 * Computes where the shared knowledge-base Markdown lives: Dir is re-read from the data directory
 * config on every access, and PathFor appends .md to a slug under it.
 */
using System;
using DataDir = AcademicPaperAssistant.Services.Infrastructure.DataDirConfig;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 论文知识库的存放位置与路径工具。
    ///
    /// 知识库是独立于论文项目的一套共享 Markdown：每学科/领域一个文件（`{slug}.md`），
    /// 另有 `_index.md` 作目录索引。整套知识库存在数据根目录的 `wiki\` 下，跨项目共享。
    /// </summary>
    public static class WikiPaths
    {
        /// <summary>特殊页：目录索引。</summary>
        public const string IndexSlug = "_index";

        /// <summary>知识库目录（data\wiki）。每次取用都按当前配置计算，数据根迁移后自动指向新位置。</summary>
        public static string Dir => DataDir.GetPath("wiki");

        /// <summary>某学科页的完整路径。</summary>
        public static string PathFor(string slug) => System.IO.Path.Combine(Dir, slug + ".md");

        /// <summary>
        /// 把学科名转成安全的 slug（用作文件名）：非法文件名字符替换为下划线，超过 80 个字符时截断。
        /// </summary>
        public static string SlugFor(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "unknown";
            // Invalid-name characters depend on the platform, but '/' is invalid everywhere, so
            // "Computer Science/AI" becomes "Computer Science_AI". A 100-char name keeps its first
            // 80.
            foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name.Length > 80 ? name.Substring(0, 80) : name;
        }
    }
}

/*
 * Exports Markdown text to a Word document and reports progress through an optional callback. Both
 * ExportAsync overloads lead to a single call to MarkdownToWordService, which returns the citation
 * report. The shared MarkdownRenderService singleton is only queried for readiness here and is
 * never set up or released by this class.
 */
using System;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Markdown 导出服务，负责调度 WebView2 渲染并最终导出为 Word 文档
    /// </summary>
    public class MarkdownExportService : IDisposable
    {
        public MarkdownExportService() { }

        /// <summary>
        /// 初始化导出服务及其依赖的 WebView2 组件
        /// </summary>
        public Task InitializeAsync()
        {
            // MarkdownRenderService 改为惰性初始化，此处无需显式调用
            return Task.CompletedTask;
        }

        /// <summary>
        /// 等待 WebView2 渲染核心准备就绪
        /// </summary>
        public Task<bool> WaitForReadyAsync(int timeoutMs = 15000)
        {
            // Reports the shared renderer's IsInitialized value right away as an already completed
            // task.
            return Task.FromResult(MarkdownRenderService.Instance.IsInitialized);
        }

        /// <summary>
        /// 将 Markdown 文本导出为 Word 文档（使用默认导出配置）
        /// </summary>
        public Task<CitationExportReport> ExportAsync(string markdown, string outputPath, Action<string, double>? progressCallback = null)
        {
            // A new default ExportSettings instance is built on every call.
            return ExportAsync(markdown, outputPath, new ExportSettings(), progressCallback);
        }

        /// <summary>
        /// 将 Markdown 文本按照指定配置导出为 Word 文档
        /// </summary>
        public async Task<CitationExportReport> ExportAsync(string markdown, string outputPath, ExportSettings settings, Action<string, double>? progressCallback = null)
        {
            // Whitespace-only text is rejected as well as null or empty, and both cases throw
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(markdown))
            {
                throw new ArgumentNullException(nameof(markdown));
            }
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentNullException(nameof(outputPath));
            }

            // The callback gets a message and a percentage: 10 before the options are built, 30
            // before rendering starts, and 100 when the export is done.
            progressCallback?.Invoke("正在导出...", 10);

            var options = settings.ToWordExportOptions();

            progressCallback?.Invoke("正在渲染和生成...", 30);
            var report = await MarkdownToWordService.ExportMarkdownToWordAsync(markdown, outputPath, options, null);
            progressCallback?.Invoke("导出完成！", 100);

            return report;
        }

        /// <summary>
        /// Dispose releases nothing, so the render singleton stays usable by other instances.
        /// </summary>
        public void Dispose()
        {
            // MarkdownRenderService 是共享单例，不在此释放
        }
    }
}

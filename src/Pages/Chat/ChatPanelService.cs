/*
 * Backs the chat workspace panel. It resolves the folder on display (the active project's folder
 * or the workspace root), writes its name, file count and total size into two TextBlocks, and
 * watches that folder for changes. Each file-system event restarts a 500 ms DispatcherTimer, and
 * the supplied refresh callback runs only once changes go quiet. Pause, Resume and DebounceRefresh
 * act only on the watcher and timer that SetupFileWatcher creates. Static helpers pick icons, send
 * a path to an in-app viewer, detect draw.io XML and shorten paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Pages;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Pages.Chat;

public class ChatPanelService
{
    private readonly TextBlock _workspacePathText;
    private readonly TextBlock _statsText;
    private readonly Action _refreshFileTree;
    private readonly Dispatcher _dispatcher;

    private FileSystemWatcher? _fileWatcher;
    private DispatcherTimer? _fileDebounce;

    public ChatPanelService(
        TextBlock workspacePathText,
        TextBlock statsText,
        Action refreshFileTree,
        Dispatcher dispatcher)
    {
        _workspacePathText = workspacePathText;
        _statsText = statsText;
        _refreshFileTree = refreshFileTree;
        _dispatcher = dispatcher;
    }

    /// <summary>
    /// Falls back to the workspace root when no project is active or the project's folder does not
    /// exist. For example, workspace D:\ws with project "thesis" yields D:\ws\thesis only if that
    /// directory exists.
    /// </summary>
    public string GetProjectRootPath()
    {
        string workspace = WorkspaceService.GetWorkspaceDir();
        string? activeProject = ProjectTools.GetActiveProject();
        if (!string.IsNullOrEmpty(activeProject))
        {
            string projDir = Path.Combine(workspace, activeProject);
            if (Directory.Exists(projDir)) return projDir;
        }
        return workspace;
    }

    public static string GetFileIcon(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext switch
        {
            ".md" or ".txt" => "📝",
            ".pdf" => "📕",
            ".doc" or ".docx" => "📄",
            ".xls" or ".csv" or ".xlsx" => "📊",
            ".xml" or ".yml" or ".json" or ".yaml" => "⚙",
            ".bib" => "📚",
            ".tex" => "📐",
            ".py" or ".cs" or ".js" or ".ts" => "💻",
            ".drawio" => "🔀",
            ".mmd" or ".mermaid" => "🔷",
            ".gif" or ".png" or ".jpg" or ".svg" or ".jpeg" => "🖼",
            _ => "📄",
        };
    }

    public void UpdateStats()
    {
        try
        {
            string dir = GetProjectRootPath();
            if (!Directory.Exists(dir)) { _statsText.Text = "—"; return; }
            // Counts files in all subfolders. A file whose length cannot be read still counts as a
            // file but adds no bytes, and any other failure leaves the previous text unchanged.
            var files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            long total = 0;
            foreach (string f in files)
            {
                try { total += new FileInfo(f).Length; } catch { }
            }
            // Uses 1024-based units with one decimal place: 1023 gives "1023 B", 1536 gives "1.5
            // KB", and 3145728 gives "3.0 MB".
            string size = total < 1024 ? $"{total} B" : total < 1024 * 1024 ? $"{total / 1024.0:F1} KB" : $"{total / (1024.0 * 1024.0):F1} MB";
            _statsText.Text = $"{files.Length} 文件, {size}";
        }
        catch { }
    }

    public void LoadWorkspaceInfo()
    {
        var config = WorkspaceConfig.Load();
        string effectivePath = config.GetEffectivePath();
        // Trailing separators are trimmed so that C:\Papers\ yields "Papers" rather than an empty
        // name. For a drive root the name stays empty, so the full path is shown instead.
        string folderName = Path.GetFileName(effectivePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

        if (string.IsNullOrEmpty(folderName))
            folderName = effectivePath;

        _workspacePathText.Text = config.IsConfigured ? folderName : folderName + " (默认)";
        _workspacePathText.ToolTip = effectivePath + "\n\n点击返回工作区根目录";
    }

    public void SetupFileWatcher()
    {
        // Tears down any previous watcher and timer so that calling this again does not leave two
        // watchers feeding refreshes.
        _fileWatcher?.Dispose();
        _fileDebounce?.Stop();

        string dir = GetProjectRootPath();
        if (!Directory.Exists(dir)) return;

        // The tick stops the timer, making it fire once per burst of changes, and queues the
        // refresh as a separate dispatcher operation.
        _fileDebounce = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) =>
        {
            _fileDebounce?.Stop();
            _dispatcher.InvokeAsync(() => _refreshFileTree());
        }, _dispatcher);
        // This DispatcherTimer constructor starts the timer immediately, so it is stopped here to
        // prevent a refresh before any change arrives.
        _fileDebounce.Stop();

        try
        {
            // If the watcher cannot be created, the error is swallowed and only the idle timer
            // exists, so no changes are ever reported.
            _fileWatcher = new FileSystemWatcher(dir)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true,
            };
            _fileWatcher.Created += (_, _) => DebounceRefresh();
            _fileWatcher.Deleted += (_, _) => DebounceRefresh();
            _fileWatcher.Renamed += (_, _) => DebounceRefresh();
            _fileWatcher.Changed += (_, _) => DebounceRefresh();
        }
        catch { }
    }

    /// <summary>
    /// Stop followed by Start restarts the 500 ms interval, so a burst of events yields a single
    /// refresh 500 ms after the last event.
    /// </summary>
    public void DebounceRefresh()
    {
        _fileDebounce?.Stop();
        _fileDebounce?.Start();
    }

    public void PauseWatcher()
    {
        if (_fileWatcher != null) _fileWatcher.EnableRaisingEvents = false;
        _fileDebounce?.Stop();
    }

    public void ResumeWatcher()
    {
        if (_fileWatcher != null)
        {
            _fileWatcher.EnableRaisingEvents = true;
            // Schedules one refresh so that changes made while events were off still reach the
            // file tree.
            DebounceRefresh();
        }
    }

    public void DisposeWatcher()
    {
        _fileWatcher?.Dispose();
        _fileWatcher = null;
        _fileDebounce?.Stop();
        _fileDebounce = null;
    }

    public static void OpenFileWithAppViewer(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return;

        if (Directory.Exists(path))
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
            return;
        }

        string ext = Path.GetExtension(path).ToLowerInvariant();

        // A .xml file opens in the draw.io viewer only when its header looks like a diagram.
        // Otherwise it breaks out of the switch and goes on to the code-preview check and then the
        // shell.
        switch (ext)
        {
            case ".xml":
                if (IsDrawioXml(path)) { DrawioViewerPage.OpenFile(path); return; }
                break;
            case ".drawio":
                DrawioViewerPage.OpenFile(path); return;
            case ".md" or ".txt" or ".markdown":
                MarkdownExportPage.OpenFile(path); return;
            case ".mmd" or ".mermaid":
                MermaidPreviewWindow.Show(path); return;
            case ".png" or ".jpg" or ".svg" or ".bmp" or ".gif" or ".jpeg" or ".webp":
                MediaPreviewPage.ShowImage(path, null); return;
        }

        if (CodePreviewWindow.PreviewableExtensions.Contains(ext))
        {
            CodePreviewWindow.Open(path);
            return;
        }

        // Anything unmatched goes to the system's default handler, and any failure to launch is
        // ignored.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); } catch { }
    }

    public static bool IsDrawioXml(string path)
    {
        try
        {
            // FileShare.ReadWrite allows reading a file that another process still has open for
            // writing. Only the first 200 bytes are decoded, so a marker must start within them.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            byte[] buf = new byte[200];
            int bytesRead = fs.Read(buf, 0, buf.Length);
            string head = System.Text.Encoding.UTF8.GetString(buf, 0, bytesRead);
            return head.Contains("<mxGraphModel") || head.Contains("<mxfile") || head.Contains("diagrams.net");
        }
        catch { return false; }
    }

    /// <summary>
    /// Keeps the last maxLen - 3 characters after "...", so the result is exactly maxLen long. For
    /// example, a 20-character path with maxLen 10 becomes "..." plus its last 7 characters. A
    /// maxLen below 3 makes the index negative and throws whenever truncation is needed.
    /// </summary>
    public static string TruncatePath(string path, int maxLen)
        => path.Length <= maxLen ? path : "..." + path[^(maxLen - 3)..];
}

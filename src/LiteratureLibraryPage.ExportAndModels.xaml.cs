/*
 * Exports library items to RIS or BibTeX. It uses the selected grid rows, or, when none are
 * selected, every id matching the current filter, gathered page by page through BuildQueryAsync
 * and _service.QueryAsync. The chosen file is then written with text from the service, and
 * failures while collecting or exporting are shown through AiErrorPresenter.Friendly and end the
 * export. Private models describe a citation graph and a checkable collection tree that raises
 * change notifications for binding.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using wpfpoint = System.Windows.Point;
using UglyToad.PdfPig;

namespace AcademicPaperAssistant;

public partial class LiteratureLibraryPage : UserControl
{
    /// <summary>
    /// Matches text that begins, as a whole word, with a thesis cover-page label (classification
    /// number, school code, security level, student number, UDC, abstract, keywords), or that
    /// contains both school code and classification number in either order; case is ignored.
    /// </summary>
    private static readonly Regex BadTitlePattern = new(
        @"^(分类号|学校代码|密级|学号|UDC|摘要|关键词|Abstract|Keywords)\b|学校代码.*分类号|分类号.*学校代码",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Takes the selected rows' ids without duplicates; with nothing selected it falls back to
    /// every id in the current filter and switches the scope label shown in the status text.
    /// </summary>
    private async Task ExportCurrentAsync(string format)
    {
        var ids = LiteratureGrid.SelectedItems
            .Cast<KnowledgeItem>()
            .Select(i => i.Id)
            .Distinct()
            .ToList();
        var scope = "选中";
        if (ids.Count == 0)
        {
            try
            {
                ids = await CollectFilteredIdsAsync();
                scope = "当前筛选";
            }
            catch (Exception ex)
            {
                MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "导出失败");
                return;
            }
        }

        // Reached when nothing was selected and the filter also matched nothing.
        if (ids.Count == 0)
        {
            MessageBox.Show("没有可导出的文献。", "文献库");
            return;
        }

        await ExportIdsAsync(format, ids, scope);
    }

    private async Task ExportAsync(string format)
    {
        // Clears the full-text cache first, then follows the same selection-then-filter fallback
        // as ExportCurrentAsync.
        InvalidateFullTextCache();
        var ids = LiteratureGrid.SelectedItems.Cast<KnowledgeItem>().Select(i => i.Id).Distinct().ToList();
        var scope = "选中";
        if (ids.Count == 0)
        {
            try
            {
                ids = await CollectFilteredIdsAsync();
                scope = "当前筛选";
            }
            catch (Exception ex)
            {
                MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "导出失败");
                return;
            }
        }

        if (ids.Count == 0)
        {
            MessageBox.Show("没有可导出的文献。", "文献库");
            return;
        }

        await ExportIdsAsync(format, ids, scope);
    }

    private async Task ExportIdsAsync(string format, List<long> ids, string scope)
    {
        // Any format string other than "RIS" exports BibTeX.
        var ris = format == "RIS";
        var dialog = new SaveFileDialog
        {
            Title = ris ? "导出 RIS" : "导出 BibTeX",
            Filter = ris ? "RIS|*.ris" : "BibTeX|*.bib",
            FileName = ris ? "literature.ris" : "literature.bib"
        };
        // Cancelling the dialog returns before the service builds any export text.
        if (dialog.ShowDialog() != true) return;
        try
        {
            var text = ris
                ? await _service.ExportRisAsync(ids)
                : await _service.ExportBibTeXAsync(ids);
            // Writes UTF-8 without a byte-order mark.
            await System.IO.File.WriteAllTextAsync(dialog.FileName, text, new UTF8Encoding(false));
            StatusText.Text = $"已导出{scope} {ids.Count} 篇到 {Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "导出失败");
        }
    }

    /// <summary>
    /// Requests 500 items per page and stops on an empty page or once the collected count reaches
    /// the reported TotalCount; the page cap bounds the loop at five million items. Example: a
    /// TotalCount of 1,200 reads pages of 500, 500 and 200 and stops after page 3.
    /// </summary>
    private async Task<List<long>> CollectFilteredIdsAsync()
    {
        const int pageSize = 500;
        var ids = new List<long>();
        for (var page = 1; page <= 10_000; page++)
        {
            var (query, folderIds) = await BuildQueryAsync(page, pageSize);
            var result = await _service.QueryAsync(query, folderIds);
            ids.AddRange(result.Items.Select(i => i.Id));
            if (result.Items.Count == 0 || ids.Count >= result.TotalCount) break;
        }
        // Removes ids that appeared on more than one page, so the result can be shorter than
        // TotalCount.
        return ids.Distinct().ToList();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => WindowManager.GoBack(this);

    /// <summary>
    /// One vertex of the citation graph; Kind decides which group it falls into.
    /// </summary>
    private sealed class CitationGraphNode
    {
        public string Key { get; init; } = "";
        public string Kind { get; init; } = "local";
        public string Title { get; init; } = "";
        public string Authors { get; init; } = "";
        public string Year { get; init; } = "";
        public string Doi { get; init; } = "";
        public string Venue { get; init; } = "";
        public string Abstract { get; init; } = "";
        public string Url { get; init; } = "";
        public string Evidence { get; init; } = "";
        public int CitedBy { get; init; }
        public long LocalId { get; init; }
        public long ExternalId { get; init; }
        /// <summary>
        /// "center" and "local" count as local, "external" as external, and "related" or any Kind
        /// starting with "online" as online, so a node is in at most one group.
        /// </summary>
        public bool IsLocal => Kind is "center" or "local";
        public bool IsExternal => Kind == "external";
        public bool IsOnline => Kind.StartsWith("online", StringComparison.Ordinal) || Kind == "related";
    }

    /// <summary>
    /// Link between two node keys; by default a solid grey line with an arrow.
    /// </summary>
    private sealed class CitationGraphEdge
    {
        public string From { get; init; } = "";
        public string To { get; init; } = "";
        public string Label { get; init; } = "";
        public string Color { get; init; } = "#9CA3AF";
        public bool Dashed { get; init; }
        public bool Arrow { get; init; } = true;
        public string Tooltip { get; init; } = "";
    }

    /// <summary>
    /// Holds the centre node, all nodes and edges, and per-category counters that are set
    /// separately rather than derived from Nodes.
    /// </summary>
    private sealed class CitationGraphModel
    {
        public CitationGraphNode Center { get; init; } = new();
        public List<CitationGraphNode> Nodes { get; } = [];
        public List<CitationGraphEdge> Edges { get; } = [];
        public int LocalRefs { get; set; }
        public int LocalCited { get; set; }
        public int External { get; set; }
        public int OnlineRefs { get; set; }
        public int OnlineCited { get; set; }
        public int OnlineRelated { get; set; }
        public bool TitleSuspicious { get; set; }
        public string Warning { get; set; }
        public string SourceLabel { get; set; } = "仅本地解析";
        public bool HasAnyEdge => Edges.Count > 0;
    }

    /// <summary>
    /// Depth-first search for item's TreeViewItem: checks parent's direct container, then recurses
    /// into each generated child container. Children without a generated container, such as
    /// collapsed or virtualized ones, are skipped, so null can also mean the item has no container
    /// yet.
    /// </summary>
    private static TreeViewItem? FindContainer(ItemsControl parent, object item)
    {
        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem direct) return direct;
        foreach (var child in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(child) is not TreeViewItem container) continue;
            var match = FindContainer(container, item);
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Tree node bound to a collection TreeView; Parent links upward so code can walk toward the
    /// root.
    /// </summary>
    private sealed class CollectionNode : INotifyPropertyChanged
    {
        private bool _isChecked;
        private bool _showCheck;

        public long Id { get; init; }
        public string Name { get; init; } = "";
        public ObservableCollection<CollectionNode> Children { get; } = [];
        public CollectionNode? Parent { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Assigning the current value raises no event, avoiding redundant binding updates.
                if (_isChecked == value) return;
                _isChecked = value;
                Raise(nameof(IsChecked));
            }
        }

        public bool ShowCheck
        {
            get => _showCheck;
            set
            {
                if (_showCheck == value) return;
                _showCheck = value;
                Raise(nameof(ShowCheck));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

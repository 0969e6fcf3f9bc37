/*
 * Loads a KnowledgeItem's bibliographic fields into the dialog's inputs, lets the user edit them,
 * and on save packs the trimmed values into a LiteratureMetadataDraft. The caller should read
 * Result only after the dialog returns true. Closing it any other way leaves Result null. Title is
 * the only required field.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Windows;

/// <summary>文库条目书目元数据轻量编辑器。只改书目字段（不重算正文/分块）。</summary>
public partial class LiteratureEditWindow : Window
{
    /// <summary>保存确认（DialogResult=true）后可读。</summary>
    public LiteratureMetadataDraft? Result { get; private set; }

    public LiteratureEditWindow(KnowledgeItem item)
    {
        InitializeComponent();
        SubtitleText.Text = $"#{item.Id} · 只修改书目字段，不会重算正文和分块";

        TitleBox.Text = item.Title;
        AuthorsBox.Text = item.Authors;
        YearBox.Text = item.Year;
        JournalBox.Text = item.Journal;
        DoiBox.Text = item.Doi;
        ArxivBox.Text = item.ArxivId;
        VolumePagesBox.Text = item.VolumePages;
        AbstractBox.Text = item.AbstractText;
        UrlBox.Text = item.Url;
        CitationKeyBox.Text = item.CitationKey;
        TagsBox.Text = item.TagsDisplay;

        // 阅读状态下拉：按 tag 匹配，未知值回退到第一项。
        var status = string.IsNullOrWhiteSpace(item.ReadingStatus) ? "unread" : item.ReadingStatus;
        ReadingStatusCombo.SelectedItem = ReadingStatusCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == status)
            ?? ReadingStatusCombo.Items[0];
        // The rating is clamped before it is turned into a string, so a stored 7 selects the item
        // tagged "5". If no tag matches, the first item is selected.
        var rating = Math.Clamp(item.Rating, 0, 5).ToString();
        RatingCombo.SelectedItem = RatingCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == rating)
            ?? RatingCombo.Items[0];
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var title = TitleBox.Text?.Trim() ?? "";
        // A title that is blank after trimming keeps the dialog open and leaves Result unset, so
        // the user can correct it.
        if (title.Length == 0)
        {
            ErrorText.Text = "标题不能为空";
            TitleBox.Focus();
            return;
        }

        // If nothing is selected or the tag is not a string, the status falls back to "unread".
        var readingStatus = (ReadingStatusCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "unread";
        // A missing or non-numeric tag yields rating 0.
        var rating = int.TryParse((RatingCombo.SelectedItem as ComboBoxItem)?.Tag as string, out var r) ? r : 0;

        Result = new LiteratureMetadataDraft(
            Title: title,
            Authors: AuthorsBox.Text?.Trim() ?? "",
            Year: YearBox.Text?.Trim() ?? "",
            Journal: JournalBox.Text?.Trim() ?? "",
            Doi: DoiBox.Text?.Trim() ?? "",
            ArxivId: ArxivBox.Text?.Trim() ?? "",
            VolumePages: VolumePagesBox.Text?.Trim() ?? "",
            AbstractText: AbstractBox.Text?.Trim() ?? "",
            Url: UrlBox.Text?.Trim() ?? "",
            ReadingStatus: readingStatus,
            CitationKey: CitationKeyBox.Text?.Trim() ?? "",
            Rating: rating,
            Tags: TagsBox.Text?.Trim() ?? "");
        // Setting DialogResult closes the dialog and signals the caller that Result is ready.
        DialogResult = true;
    }
}

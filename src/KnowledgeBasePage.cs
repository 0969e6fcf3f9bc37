/*
 * Builds the knowledge-base page's whole visual tree in code. InitializeComponent creates every
 * control, stores those the rest of the class needs in internal fields, wires their events to the
 * class's handlers and sets the result as Content. Layout is a root Grid holding a DockPanel
 * (toolbar stack on top, pager at bottom, card list filling the rest), with collapsed overlays
 * stacked above it. Static Make* helpers give controls uniform spacing and styling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant;

public partial class KnowledgeBasePage : UserControl
{
    /// <summary>
    /// Resolved once, when the type is first used, and shared by every instance.
    /// </summary>
    private static readonly string WikiDir = DataDirConfig.GetPath("wiki");
    /// <summary>
    /// Static, so the selected scope key is shared by all page instances and outlives any one of
    /// them; it starts as "all".
    /// </summary>
    private static string _activeScopeKey = "all";

    /// <summary>
    /// These fields are assigned only inside InitializeComponent, so they stay null until it has
    /// run.
    /// </summary>
    internal Button HelpBtn, InstallExtBtn, BatchSelectBtn, WikiBtn, ExtractRefsBtn;
    internal Button CategorizeAllBtn, CategorizeMoreBtn, SummarizeAllBtn, SummarizeMoreBtn, CompileWikiBtn, CompileWikiMoreBtn, ReviewPruneBtn;
    internal Button BatchSelectAllBtn, BatchDeselectBtn, BatchExportBtn, BatchDeleteBtn;
    internal Button StopProcessingBtn, WatchFolderBtn, WatchPauseBtn, WatchResumeBtn, ClearSearchBtn;
    internal Button PagePrevBtn, PageNextBtn, DiagRunBtn, WikiBackBtn, WikiFullscreenBtn;
    internal Button ModalLookupBtn, ModalScopeAdviceBtn, ModalItemPageBtn;

    internal TextBlock WikiProgressText, ExtractRefsProgressText, BatchStatusText;
    internal TextBlock StatTotal, StatDocument, StatConcept, StatPending, StatPendingLabel, StatWiki, WikiCardLabel;
    internal TextBlock WikiStatusIcon, WikiStatusTitle, WikiStatusDetail;
    internal TextBlock WatchPathText, WatchStatusLabel, WatchSubdirsLabel, WatchPausedPath, WatchChangeLink;
    internal TextBlock SearchPlaceholder, ScopeHintText, PageInfoText, PageLoadingText, DiagStatus;
    internal TextBlock ScopeSetTopKHint, ScopeSetModelStatus, ScopeSetStatus, WikiBreadcrumb;
    internal TextBlock ModalSubtitle, ModalMetaProvenance, ModalSourceLiteratureText, ModalScopeAdvice, ModalCitationNote, ModalFilePath, LoadingStatus;

    internal CheckBox AutoWikiToggle, AnchorToggle, ScopeSetRerank, ModalAnchor;
    /// <summary>
    /// PageSizeCombo gets the items 20, 50 and 100 but no selected item here.
    /// </summary>
    internal ComboBox WatchScopeCombo, ScopeCombo, SortCombo, PageSizeCombo, DiagScopeCombo, ScopeSetCombo, ModalType, ModalScope, ModalCategory;
    internal TextBox SearchBox, DiagQuery, DiagTopK, DiagOutput, ScopeSetTopK;
    internal TextBox ModalTitle, ModalAuthors, ModalYear, ModalDoi, ModalJournal, ModalVolumePages, ModalArxivId, ModalSource, ModalTags, ModalContent;

    internal StackPanel AdminToolsPanel, CategoryNavPanel, WatchAdminPanel, DomainFilterPanel;
    internal WrapPanel WatchFileTypesPanel, ActiveFilterPanel;
    internal Border BatchActionBar, CardTotal, CardDocument, CardConcept, HealthCard, CardWiki, WikiStatusBar;
    internal Border WatchActivePanel, WatchPausedPanel, EmptyStatePanel;
    internal Border DiagOverlay, ScopeSetOverlay, WikiOverlay, WikiContentBorder, ModalOverlay, ModalSourceLiteratureRow, LoadingOverlay;
    internal Grid ModalScopeAdviceRow;
    internal ProgressBar WikiProgressBar;
    internal ItemsControl CardList;
    internal Microsoft.Web.WebView2.Wpf.WebView2 WikiView, ModalPreview;

    /// <summary>
    /// The root Grid has no rows or columns, so every child shares one cell and later children draw
    /// on top. Main is added first, then the diagnostics, scope-settings, wiki, item and loading
    /// overlays, which leaves LoadingOverlay topmost. The search placeholder is not hit-test
    /// visible, so clicks on it reach the TextBox beneath.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { AllowDrop = true };
        root.DragOver += Root_DragOver;
        root.Drop += Root_Drop;

        var main = new DockPanel { Margin = new Thickness(16), LastChildFill = true };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);

        HelpBtn = MakeButton("帮助", Help_Click);
        InstallExtBtn = MakeButton("安装浏览器扩展", InstallExtension_Click);
        BatchSelectBtn = MakeButton("批量选择", BatchSelect_Click);
        WikiBtn = MakeButton("Wiki", ShowWiki_Click);
        WikiBtn.PreviewMouseRightButtonDown += WikiToggle_RightClick;
        WikiProgressText = MakeText("", 10);
        AutoWikiToggle = new CheckBox { Content = "自动编译", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        AutoWikiToggle.Checked += AutoWikiToggle_Changed;
        AutoWikiToggle.Unchecked += AutoWikiToggle_Changed;
        var header = MakeRow(
            MakeButton("← 返回", BackToHome_Click),
            MakeText("知识库", 18),
            HelpBtn,
            MakeButton("导入文件", ImportFile_Click),
            MakeButton("新建条目", AddItem_Click),
            InstallExtBtn, BatchSelectBtn, WikiBtn, WikiProgressText, AutoWikiToggle);
        var menu = new ContextMenu();
        menu.Items.Add(MakeMenuItem("分类", CategorizeMenu_Click));
        menu.Items.Add(MakeMenuItem("摘要", SummarizeMenu_Click));
        menu.Items.Add(MakeMenuItem("编译 Wiki", CompileWikiMenu_Click));
        menu.Items.Add(MakeMenuItem("审阅修剪", ReviewPruneMenu_Click));
        menu.Items.Add(MakeMenuItem("监控文件夹", WatchFolderMenu_Click));
        menu.Items.Add(MakeMenuItem("检索范围设置", ScopeSettingsMenu_Click));
        menu.Items.Add(MakeMenuItem("检索诊断", DiagMenu_Click));
        menu.Items.Add(MakeMenuItem("开启/关闭 Wiki", WikiToggle_Click));
        menu.Items.Add(MakeMenuItem("使用帮助", HelpMenuItem_Click));
        header.ContextMenu = menu;
        top.Children.Add(header);

        ExtractRefsBtn = MakeButton("提取参考文献", ExtractReferences_Click);
        ExtractRefsProgressText = MakeText("", 10);
        top.Children.Add(MakeRow(ExtractRefsBtn, ExtractRefsProgressText));

        CategorizeAllBtn = MakeButton("全部分类", CategorizeAll_Click);
        CategorizeMoreBtn = MakeButton("继续分类", CategorizeMore_Click);
        SummarizeAllBtn = MakeButton("全部摘要", SummarizeAll_Click);
        SummarizeMoreBtn = MakeButton("继续摘要", SummarizeMore_Click);
        CompileWikiBtn = MakeButton("编译 Wiki", CompileWiki_Click);
        CompileWikiMoreBtn = MakeButton("继续编译", CompileWikiMore_Click);
        ReviewPruneBtn = MakeButton("审阅修剪", ReviewPrune_Click);
        CategorizeAllBtn.PreviewMouseRightButtonDown += CategorizeAll_RightClick;
        SummarizeAllBtn.PreviewMouseRightButtonDown += SummarizeAll_RightClick;
        CompileWikiBtn.PreviewMouseRightButtonDown += CompileWiki_RightClick;
        AdminToolsPanel = MakeRow(CategorizeAllBtn, CategorizeMoreBtn, SummarizeAllBtn, SummarizeMoreBtn, CompileWikiBtn, CompileWikiMoreBtn, ReviewPruneBtn, MakeButton("批量嵌入", BatchEmbed_Click));
        top.Children.Add(AdminToolsPanel);

        BatchSelectAllBtn = MakeButton("全选", BatchSelectAll_Click);
        BatchDeselectBtn = MakeButton("取消选择", BatchDeselect_Click);
        BatchExportBtn = MakeButton("导出", BatchExport_Click);
        BatchDeleteBtn = MakeButton("删除", BatchDelete_Click);
        BatchStatusText = MakeText();
        BatchActionBar = new Border
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 4, 0, 4),
            Child = MakeRow(BatchSelectAllBtn, BatchDeselectBtn, BatchExportBtn, BatchDeleteBtn, BatchStatusText, MakeButton("退出批量", BatchSelect_Click)),
        };
        top.Children.Add(BatchActionBar);

        StatTotal = MakeText("0", 18);
        CardTotal = MakeStatCard(StatTotal, MakeText("全部", 11));
        CardTotal.MouseLeftButtonDown += ClearFilter_Click;
        StatDocument = MakeText("0", 18);
        CardDocument = MakeStatCard(StatDocument, MakeText("文档", 11));
        CardDocument.Tag = "document";
        CardDocument.MouseLeftButtonDown += FilterType_Click;
        StatConcept = MakeText("0", 18);
        CardConcept = MakeStatCard(StatConcept, MakeText("概念", 11));
        CardConcept.Tag = "concept";
        CardConcept.MouseLeftButtonDown += FilterType_Click;
        StatPending = MakeText("0", 18);
        StatPendingLabel = MakeText("待处理", 11);
        HealthCard = MakeStatCard(StatPending, StatPendingLabel);
        HealthCard.MouseLeftButtonDown += HealthCard_Click;
        StatWiki = MakeText("0", 18);
        WikiCardLabel = MakeText("Wiki", 11);
        CardWiki = MakeStatCard(StatWiki, WikiCardLabel);
        CardWiki.MouseLeftButtonDown += CardWiki_Click;
        top.Children.Add(MakeRow(CardTotal, CardDocument, CardConcept, HealthCard, CardWiki));

        WikiStatusIcon = MakeText("", 16);
        WikiStatusTitle = MakeText("", 12);
        WikiStatusDetail = MakeText("", 10);
        WikiProgressBar = new ProgressBar { Height = 4, Minimum = 0, Maximum = 100, Margin = new Thickness(4, 2, 4, 0) };
        StopProcessingBtn = MakeButton("停止", StopProcessing_Click);
        var wikiStatusGrid = new Grid();
        wikiStatusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wikiStatusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        wikiStatusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var wikiStatusText = MakeColumn(WikiStatusTitle, WikiStatusDetail, WikiProgressBar);
        Grid.SetColumn(WikiStatusIcon, 0);
        Grid.SetColumn(wikiStatusText, 1);
        Grid.SetColumn(StopProcessingBtn, 2);
        wikiStatusGrid.Children.Add(WikiStatusIcon);
        wikiStatusGrid.Children.Add(wikiStatusText);
        wikiStatusGrid.Children.Add(StopProcessingBtn);
        WikiStatusBar = new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 4, 0, 4), Child = wikiStatusGrid };
        top.Children.Add(WikiStatusBar);

        CategoryNavPanel = MakeRow();
        top.Children.Add(CategoryNavPanel);

        WatchFolderBtn = MakeButton("监控文件夹", WatchFolder_Click);
        WatchScopeCombo = new ComboBox { MinWidth = 100, Margin = new Thickness(4, 0, 0, 0) };
        WatchScopeCombo.SelectionChanged += WatchScopeCombo_SelectionChanged;
        WatchAdminPanel = MakeRow(WatchFolderBtn, WatchScopeCombo);
        top.Children.Add(WatchAdminPanel);

        WatchPathText = MakeText("", 11);
        WatchPauseBtn = MakeButton("暂停", WatchPause_Click);
        WatchFileTypesPanel = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        WatchStatusLabel = MakeText("", 10);
        WatchSubdirsLabel = MakeText("", 10);
        WatchActivePanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(8, 4, 8, 4),
            Child = MakeColumn(
                MakeRow(WatchPathText, MakeButton("打开", OpenWatchFolder_Click), WatchPauseBtn),
                WatchFileTypesPanel,
                MakeRow(WatchStatusLabel, WatchSubdirsLabel)),
        };
        top.Children.Add(WatchActivePanel);

        WatchResumeBtn = MakeButton("恢复", WatchResume_Click);
        WatchPausedPath = MakeText("", 11);
        WatchChangeLink = MakeText("更改", 11);
        WatchChangeLink.Cursor = System.Windows.Input.Cursors.Hand;
        WatchChangeLink.TextDecorations = TextDecorations.Underline;
        WatchChangeLink.MouseLeftButtonDown += WatchChange_Click;
        WatchPausedPanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(8, 4, 8, 4),
            Child = MakeRow(WatchResumeBtn, WatchPausedPath, WatchChangeLink),
        };
        top.Children.Add(WatchPausedPanel);

        SearchBox = new TextBox { MinWidth = 240, Padding = new Thickness(4, 2, 4, 2), VerticalContentAlignment = VerticalAlignment.Center };
        SearchBox.KeyDown += SearchBox_KeyDown;
        SearchBox.TextChanged += SearchBox_TextChanged;
        SearchPlaceholder = MakeText("搜索知识库…", 12);
        SearchPlaceholder.IsHitTestVisible = false;
        SearchPlaceholder.Margin = new Thickness(8, 0, 0, 0);
        SearchPlaceholder.Foreground = System.Windows.Media.Brushes.Gray;
        ClearSearchBtn = MakeButton("✕", ClearSearch_Click);
        ClearSearchBtn.Visibility = Visibility.Collapsed;
        ClearSearchBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var searchHost = new Grid();
        searchHost.Children.Add(SearchBox);
        searchHost.Children.Add(SearchPlaceholder);
        searchHost.Children.Add(ClearSearchBtn);
        DomainFilterPanel = MakeRow();
        ScopeCombo = new ComboBox { MinWidth = 100, Margin = new Thickness(4, 0, 0, 0) };
        ScopeCombo.SelectionChanged += ScopeCombo_SelectionChanged;
        ScopeHintText = MakeText("", 10);
        AnchorToggle = new CheckBox { Content = "仅锚定", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        AnchorToggle.Checked += AnchorToggle_Changed;
        AnchorToggle.Unchecked += AnchorToggle_Changed;
        SortCombo = new ComboBox { MinWidth = 100, Margin = new Thickness(4, 0, 0, 0) };
        SortCombo.SelectionChanged += SortCombo_SelectionChanged;
        top.Children.Add(MakeRow(searchHost, MakeButton("搜索", SearchBtn_Click), DomainFilterPanel, ScopeCombo, ScopeHintText, AnchorToggle, SortCombo));

        ActiveFilterPanel = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
        top.Children.Add(ActiveFilterPanel);
        main.Children.Add(top);

        PagePrevBtn = MakeButton("上一页", PagePrev_Click);
        PageInfoText = MakeText("", 11);
        PageLoadingText = MakeText("", 11);
        PageNextBtn = MakeButton("下一页", PageNext_Click);
        PageSizeCombo = new ComboBox { MinWidth = 60, Margin = new Thickness(4, 0, 0, 0) };
        foreach (var size in new[] { 20, 50, 100 })
            PageSizeCombo.Items.Add(new ComboBoxItem { Content = size.ToString() });
        PageSizeCombo.SelectionChanged += PageSize_SelectionChanged;
        var pager = MakeRow(PagePrevBtn, PageInfoText, PageLoadingText, PageNextBtn, PageSizeCombo);
        pager.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        DockPanel.SetDock(pager, Dock.Bottom);
        main.Children.Add(pager);

        CardList = new ItemsControl { ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))) };
        var emptyContent = MakeColumn(
            MakeText("知识库为空", 14),
            MakeRow(MakeButton("监控文件夹", WatchFolder_Click), MakeButton("导入文件", ImportFile_Click), MakeButton("新建条目", AddItem_Click)));
        emptyContent.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        EmptyStatePanel = new Border { Visibility = Visibility.Collapsed, Padding = new Thickness(24), Child = emptyContent };
        var listHost = new Grid();
        listHost.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = CardList });
        listHost.Children.Add(EmptyStatePanel);
        main.Children.Add(listHost);
        root.Children.Add(main);

        DiagQuery = new TextBox { MinWidth = 260 };
        DiagQuery.KeyDown += DiagQuery_KeyDown;
        DiagScopeCombo = new ComboBox { MinWidth = 100, Margin = new Thickness(4, 0, 0, 0) };
        DiagTopK = new TextBox { Width = 50, Margin = new Thickness(4, 0, 0, 0) };
        DiagRunBtn = MakeButton("运行", RunDiag_Click);
        DiagStatus = MakeText("", 11);
        DiagOutput = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 400,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
        };
        DiagOverlay = MakeOverlay(MakeColumn(
            MakeRow(MakeText("检索诊断", 14), MakeButton("✕", CloseDiag_Click)),
            MakeRow(DiagQuery, DiagScopeCombo, DiagTopK, DiagRunBtn),
            DiagStatus,
            DiagOutput));
        root.Children.Add(DiagOverlay);

        ScopeSetCombo = new ComboBox { MinWidth = 120 };
        ScopeSetCombo.SelectionChanged += ScopeSetCombo_Changed;
        ScopeSetTopK = new TextBox { Width = 50, Margin = new Thickness(4, 0, 0, 0) };
        ScopeSetTopKHint = MakeText("", 10);
        ScopeSetModelStatus = MakeText("", 11);
        ScopeSetRerank = new CheckBox { Content = "重排序", Margin = new Thickness(0, 4, 0, 4) };
        ScopeSetStatus = MakeText("", 11);
        ScopeSetOverlay = MakeOverlay(MakeColumn(
            MakeRow(MakeText("检索范围设置", 14), MakeButton("✕", CloseScopeSettings_Click)),
            ScopeSetCombo,
            MakeRow(MakeText("TopK", 11), ScopeSetTopK, ScopeSetTopKHint),
            ScopeSetModelStatus,
            ScopeSetRerank,
            ScopeSetStatus,
            MakeButton("保存", SaveScopeParams_Click)));
        root.Children.Add(ScopeSetOverlay);

        WikiBackBtn = MakeButton("←", WikiBack_Click);
        WikiBreadcrumb = MakeText("", 12);
        WikiFullscreenBtn = MakeButton("⛶", WikiFullscreen_Click);
        WikiView = new Microsoft.Web.WebView2.Wpf.WebView2();
        var wikiBar = MakeRow(WikiBackBtn, WikiBreadcrumb, MakeButton("首页", WikiHome_Click), WikiFullscreenBtn, MakeButton("✕", CloseWiki_Click));
        DockPanel.SetDock(wikiBar, Dock.Top);
        var wikiDock = new DockPanel();
        wikiDock.Children.Add(wikiBar);
        wikiDock.Children.Add(WikiView);
        WikiContentBorder = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(40),
            Child = wikiDock,
        };
        WikiOverlay = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, 0x00, 0x00, 0x00)),
            Child = WikiContentBorder,
        };
        root.Children.Add(WikiOverlay);

        ModalSubtitle = MakeText("", 12);
        ModalTitle = new TextBox();
        ModalAuthors = new TextBox();
        ModalYear = new TextBox();
        ModalDoi = new TextBox();
        ModalJournal = new TextBox();
        ModalVolumePages = new TextBox();
        ModalArxivId = new TextBox();
        ModalSource = new TextBox();
        ModalType = new ComboBox();
        ModalScope = new ComboBox();
        ModalCategory = new ComboBox();
        ModalTags = new TextBox();
        ModalMetaProvenance = MakeText("", 10);
        ModalLookupBtn = MakeButton("查询元数据", MetaLookup_Click);
        ModalSourceLiteratureText = MakeText("", 11);
        ModalSourceLiteratureRow = new Border
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 4, 0, 4),
            Child = MakeRow(ModalSourceLiteratureText, MakeButton("打开", OpenSourceLiterature_Click)),
        };
        ModalScopeAdvice = MakeText("", 11);
        ModalScopeAdviceBtn = MakeButton("应用", ScopeAdvice_Click);
        ModalScopeAdviceRow = new Grid { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 4) };
        ModalScopeAdviceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ModalScopeAdviceRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(ModalScopeAdvice, 0);
        Grid.SetColumn(ModalScopeAdviceBtn, 1);
        ModalScopeAdviceRow.Children.Add(ModalScopeAdvice);
        ModalScopeAdviceRow.Children.Add(ModalScopeAdviceBtn);
        ModalCitationNote = MakeText("", 10);
        ModalContent = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        ModalContent.TextChanged += ModalContent_TextChanged;
        ModalPreview = new Microsoft.Web.WebView2.Wpf.WebView2 { Height = 300 };
        var contentGrid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(ModalContent, 0);
        Grid.SetColumn(ModalPreview, 1);
        contentGrid.Children.Add(ModalContent);
        contentGrid.Children.Add(ModalPreview);
        ModalAnchor = new CheckBox { Content = "锚定", Margin = new Thickness(0, 4, 0, 4) };
        ModalFilePath = MakeText("", 10);
        ModalItemPageBtn = MakeButton("条目页", ModalItemPage_Click);
        ModalOverlay = MakeOverlay(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = MakeColumn(
                MakeRow(ModalSubtitle, MakeButton("✕", CloseModal_Click)),
                MakeLabeled("标题", ModalTitle),
                MakeLabeled("作者", ModalAuthors),
                MakeLabeled("年份", ModalYear),
                MakeLabeled("DOI", ModalDoi),
                MakeLabeled("期刊", ModalJournal),
                MakeLabeled("卷/页", ModalVolumePages),
                MakeLabeled("arXiv", ModalArxivId),
                MakeLabeled("来源", ModalSource),
                MakeLabeled("类型", ModalType),
                MakeLabeled("范围", ModalScope),
                MakeLabeled("分类", ModalCategory),
                MakeLabeled("标签", ModalTags),
                MakeRow(ModalMetaProvenance, ModalLookupBtn),
                ModalSourceLiteratureRow,
                ModalScopeAdviceRow,
                ModalCitationNote,
                contentGrid,
                ModalAnchor,
                ModalFilePath,
                MakeRow(ModalItemPageBtn, MakeButton("取消", CloseModal_Click), MakeButton("保存", SaveModal_Click))),
        });
        root.Children.Add(ModalOverlay);

        LoadingStatus = MakeText("加载中…", 13);
        LoadingOverlay = MakeOverlay(LoadingStatus);
        root.Children.Add(LoadingOverlay);

        Content = root;
    }

    /// <summary>
    /// The 4px left margin spaces buttons inside a row. The handler is attached directly, so each
    /// call adds a separate subscription.
    /// </summary>
    private static Button MakeButton(string text, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(4, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Used only for the header's context menu, which opens on right-click anywhere in the header
    /// row.
    /// </summary>
    private static MenuItem MakeMenuItem(string header, RoutedEventHandler click)
    {
        var item = new MenuItem { Header = header };
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Wrapping is on by default, so long status text grows downward instead of clipping.
    /// </summary>
    private static TextBlock MakeText(string text = "", double fontSize = 12) => new TextBlock
    {
        Text = text,
        FontSize = fontSize,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 4, 0),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Called with no arguments, it returns an empty row for content added later, as with
    /// CategoryNavPanel and DomainFilterPanel.
    /// </summary>
    private static StackPanel MakeRow(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    private static StackPanel MakeColumn(params UIElement[] children)
    {
        var column = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
        foreach (var child in children) column.Children.Add(child);
        return column;
    }

    /// <summary>
    /// The label column is fixed at 80px and the field takes the rest. Grid.SetColumn changes the
    /// passed field, so a field should go into only one labeled row.
    /// </summary>
    private static Grid MakeLabeled(string label, UIElement field)
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = MakeText(label, 11);
        Grid.SetColumn(text, 0);
        Grid.SetColumn(field, 1);
        grid.Children.Add(text);
        grid.Children.Add(field);
        return grid;
    }

    /// <summary>
    /// The card shows the value above its label. Click handling is attached by the caller.
    /// </summary>
    private static Border MakeStatCard(TextBlock value, TextBlock label) => new Border
    {
        Padding = new Thickness(12, 6, 12, 6),
        Margin = new Thickness(0, 0, 8, 0),
        CornerRadius = new CornerRadius(6),
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF4, 0xF4, 0xF4)),
        Cursor = System.Windows.Input.Cursors.Hand,
        Child = MakeColumn(value, label),
    };

    /// <summary>
    /// The outer Border stretches over the whole root cell with a black backdrop at alpha 0x80,
    /// about 50 percent. It has a background, so it blocks mouse input to the page beneath while
    /// shown. The white inner box is centered and capped at 900px wide. Overlays start collapsed,
    /// and the caller shows one by changing its Visibility.
    /// </summary>
    private static Border MakeOverlay(UIElement content) => new Border
    {
        Visibility = Visibility.Collapsed,
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, 0x00, 0x00, 0x00)),
        Child = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            MaxWidth = 900,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        },
    };
}

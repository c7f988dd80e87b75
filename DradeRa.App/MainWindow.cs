/*
 * Builds the main window's visual tree in code and carries the PDF lock, flatten and stamp
 * actions. InitializeComponent creates the controls held in the fields below, arranges them into a
 * six-row root grid and attaches click, drag and selection handlers. The three PDF actions start
 * the same way: each requires exactly one picked PDF, then gathers its input (a password, a stamp
 * picture or rendered pages) and reports success or error text in StatusText. Lock and stamp ask
 * for a save path and write the result themselves, while flatten hands its pages to the job queue.
 * Nested helper classes hold queued work, lane progress, a self-test slow job and a startup batch,
 * and the row classes at the end are binding targets for the entry table and the recent list.
 */
using DradeRa.Contracts;
using DradeRa.Core.Ops;
using DradeRa.Ui;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace DradeRa.App;

/// <summary>메인 창 — 코드비하인드. 먼저 보이고, 나머지는 백그라운드에서 따라옵니다.</summary>
public partial class MainWindow : Window
{
    private static readonly string[] PresetGroupOrder =
    [
        "내 프리셋", "올리고 보낼 것", "기기에서 볼 것", "보관할 것", "그대로 옮기기 · 오디오", "그 밖",
    ];

    private static readonly string[] BlankOnPurpose =
    [
        "KindLine", "EncodingLine", "SummaryLine", "SearchCount",
        "JobHead", "PreviewText", "SearchBox", "UpdateText",
    ];

    private static readonly string[] ExtractGroup = ["extract.folder", "extract.selected"];

    // 창의 짜임새
    internal Border WindowFrame = new();
    /// <summary>
    /// The root has six rows: title bar, command bar, search row, content card, job panel and
    /// status bar. Only the content card's row is star-sized, so it takes the leftover height.
    /// DragVeil spans rows 1 through 5, which leaves the title bar uncovered during a drag.
    /// </summary>
    internal Grid RootGrid = new();
    internal Grid TitleBar = new();
    internal Image TitleFileIcon = new();
    internal TextBlock TopSubtitle = new();
    internal Button HelpButton = new();
    internal Button SettingsButton = new();
    internal Button MinButton = new();
    internal Button MaxButton = new();
    internal Button CloseButton = new();
    internal Grid CommandBar = new();
    internal Button OpenButton = new();
    internal ContextMenu OpenMenu = new();
    internal Border BarDivider = new();
    internal ScrollViewer BarScroll = new();
    internal StackPanel PrimaryBar = new();
    internal Button MoreButton = new();
    internal TextBlock MoreActionsText = new();
    internal ContextMenu MoreMenu = new();
    internal Grid SearchRow = new();
    internal Grid SearchField = new();
    internal TextBox SearchBox = new();
    internal TextBlock SearchCount = new();
    internal Border ContentCard = new();
    /// <summary>
    /// ModeRow and StageRow are set to Auto when the layout is built, and ListRow keeps the default
    /// star height. The file table therefore shrinks whenever the mode strip or a stage below it
    /// becomes visible.
    /// </summary>
    internal RowDefinition ModeRow = new();
    internal RowDefinition ListRow = new();
    internal RowDefinition StageRow = new();
    internal Border MediaModeStrip = new();
    internal RadioButton ModeSameRadio = new();
    internal RadioButton ModePerFileRadio = new();
    internal RadioButton ModeJoinRadio = new();
    internal TextBlock MediaModeHint = new();
    internal Border MediaSidePanel = new();
    internal TextBlock MediaPresetNow = new();
    internal Button MediaPrefButton = new();
    internal TreeView MediaPresetTree = new();
    /// <summary>
    /// This column starts 220 pixels wide. TreeSplitter sits in the next column, between the folder
    /// tree and the entry list, and its drag, drag-completed and double-click events are wired to
    /// handlers.
    /// </summary>
    internal ColumnDefinition TreeColumn = new();
    internal TreeView FolderTree = new();
    internal System.Windows.Controls.Primitives.Thumb TreeSplitter = new();
    internal ListView EntryList = new();
    internal GridViewColumn ColName = new();
    internal GridViewColumn ColWhere = new();
    internal GridViewColumn ColPacked = new();
    internal GridViewColumn ColDate = new();
    internal Border KindStage = new();
    internal TextBlock StageNote = new();
    internal Image StageImage = new();
    internal ScrollViewer StageTextScroll = new();
    internal TextBlock StageText = new();
    internal Grid MediaStage = new();
    internal Button MediaRemoveButton = new();
    internal Button MediaClearButton = new();
    internal Button MediaItemButton = new();
    internal Button MediaAddButton = new();
    internal Button MediaDetailButton = new();
    internal TextBlock MediaInText = new();
    internal TextBlock MediaOutText = new();
    internal ComboBox MediaPresetBox = new();
    internal Button MediaOwnClearButton = new();
    internal StackPanel MediaStreamRow = new();
    internal ComboBox MediaStreamBox = new();
    internal ComboBox MediaAfterBox = new();
    internal TextBlock MediaSummary = new();
    internal Grid MediaFolderRow = new();
    internal CheckBox MediaNextToSourceBox = new();
    internal TextBox MediaOutFolderBox = new();
    internal Button MediaPickFolderButton = new();
    internal Button MediaOpenFolderButton = new();
    internal Grid MediaJoinRow = new();
    internal TextBox MediaJoinNameBox = new();
    internal Button MediaJoinPickButton = new();
    internal Button MediaTrialButton = new();
    internal Button MediaStartButton = new();
    /// <summary>
    /// PdfStage goes straight into row 2 of the card grid, the same row as KindStage, and both
    /// start collapsed.
    /// </summary>
    internal PdfWorkspace PdfStage = new();
    internal StackPanel DropHint = new();
    internal ContentControl DropArtHost = new();
    internal StackPanel RecentPanel = new();
    internal Button RecentClearLink = new();
    internal ItemsControl RecentList = new();
    internal Grid DragVeil = new();
    internal System.Windows.Shapes.Path DragVeilIcon = new();
    internal TextBlock DragVeilTitle = new();
    internal TextBlock DragVeilDetail = new();
    internal Border JobPanel = new();
    internal TextBlock JobHead = new();
    internal ItemsControl JobList = new();
    internal System.Windows.Shapes.Ellipse StatusDot = new();
    internal TextBlock StatusText = new();
    internal Button RepairLink = new();
    internal Button EditSaveLink = new();
    internal Button UndoLink = new();
    internal TextBlock ElevatedBanner = new();
    internal TextBlock UpdateBanner = new();
    internal TextBlock EchoLink = new();
    internal TextBlock SelectionText = new();
    internal ProgressBar JobBar = new();

    /// <summary>
    /// A repeated call to InitializeComponent returns at once. Building again would add elements
    /// that already have a parent, and WPF throws when that happens.
    /// </summary>
    private bool _contentLoaded;

    /// <summary>창의 짜임새를 세우고 이벤트를 잇습니다.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;

        // 제목줄
        TitleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TitleBar.ColumnDefinitions.Add(new ColumnDefinition());
        TitleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TitleFileIcon.Width = 16;
        TitleFileIcon.Height = 16;
        TitleFileIcon.Margin = new Thickness(10, 0, 6, 0);
        TopSubtitle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(TopSubtitle, 1);
        HelpButton.Content = "?";
        SettingsButton.Content = "⚙";
        MinButton.Content = "—";
        MaxButton.Content = "□";
        CloseButton.Content = "✕";
        HelpButton.Click += OnHelpClick;
        SettingsButton.Click += OnSettingsClick;
        MinButton.Click += OnMinClick;
        MaxButton.Click += OnMaxClick;
        CloseButton.Click += OnCloseClick;
        var captionButtons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { HelpButton, SettingsButton, MinButton, MaxButton, CloseButton })
        {
            button.Width = 40;
            captionButtons.Children.Add(button);
        }
        Grid.SetColumn(captionButtons, 2);
        TitleBar.Children.Add(TitleFileIcon);
        TitleBar.Children.Add(TopSubtitle);
        TitleBar.Children.Add(captionButtons);

        // 명령줄
        CommandBar.Margin = new Thickness(8, 4, 8, 4);
        CommandBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        CommandBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        CommandBar.ColumnDefinitions.Add(new ColumnDefinition());
        CommandBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var openFileItem = new MenuItem { Header = "파일 열기" };
        openFileItem.Click += OnOpenFileClick;
        var openFolderItem = new MenuItem { Header = "폴더 열기" };
        openFolderItem.Click += OnOpenFolderClick;
        OpenMenu.Items.Add(openFileItem);
        OpenMenu.Items.Add(openFolderItem);
        OpenButton.Content = "열기";
        OpenButton.ContextMenu = OpenMenu;
        OpenButton.Click += OnOpenSplitClick;
        BarDivider.Width = 1;
        BarDivider.Margin = new Thickness(6, 4, 6, 4);
        BarDivider.Background = Brushes.LightGray;
        Grid.SetColumn(BarDivider, 1);
        PrimaryBar.Orientation = Orientation.Horizontal;
        BarScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        BarScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        BarScroll.Content = PrimaryBar;
        Grid.SetColumn(BarScroll, 2);
        MoreActionsText.Text = "더 보기";
        MoreButton.Content = MoreActionsText;
        MoreButton.ContextMenu = MoreMenu;
        MoreButton.Click += OnMoreActionsClick;
        Grid.SetColumn(MoreButton, 3);
        CommandBar.Children.Add(OpenButton);
        CommandBar.Children.Add(BarDivider);
        CommandBar.Children.Add(BarScroll);
        CommandBar.Children.Add(MoreButton);

        // 찾기줄
        SearchRow.Margin = new Thickness(8, 4, 8, 4);
        SearchCount.HorizontalAlignment = HorizontalAlignment.Right;
        SearchCount.VerticalAlignment = VerticalAlignment.Center;
        SearchCount.Margin = new Thickness(0, 0, 8, 0);
        SearchCount.IsHitTestVisible = false;
        SearchField.Children.Add(SearchBox);
        SearchField.Children.Add(SearchCount);
        SearchRow.Children.Add(SearchField);

        // 본문 카드
        ModeRow.Height = GridLength.Auto;
        StageRow.Height = GridLength.Auto;
        var cardGrid = new Grid();
        cardGrid.RowDefinitions.Add(ModeRow);
        cardGrid.RowDefinitions.Add(ListRow);
        cardGrid.RowDefinitions.Add(StageRow);

        ModeSameRadio.Content = "모두 같게";
        ModePerFileRadio.Content = "파일마다";
        ModeJoinRadio.Content = "하나로 잇기";
        var modeLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 4, 8, 4) };
        foreach (var radio in new[] { ModeSameRadio, ModePerFileRadio, ModeJoinRadio })
        {
            radio.GroupName = "MediaMode";
            radio.Margin = new Thickness(0, 0, 12, 0);
            modeLine.Children.Add(radio);
        }
        MediaModeHint.VerticalAlignment = VerticalAlignment.Center;
        modeLine.Children.Add(MediaModeHint);
        MediaModeStrip.Child = modeLine;
        MediaModeStrip.Visibility = Visibility.Collapsed;
        cardGrid.Children.Add(MediaModeStrip);

        var listGrid = new Grid();
        Grid.SetRow(listGrid, 1);
        listGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TreeColumn.Width = new GridLength(220);
        listGrid.ColumnDefinitions.Add(TreeColumn);
        listGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        listGrid.ColumnDefinitions.Add(new ColumnDefinition());

        MediaPrefButton.Content = "설정";
        var sideStack = new StackPanel { Width = 220, Margin = new Thickness(8) };
        sideStack.Children.Add(MediaPresetNow);
        sideStack.Children.Add(MediaPrefButton);
        sideStack.Children.Add(MediaPresetTree);
        MediaSidePanel.Child = sideStack;
        MediaSidePanel.Visibility = Visibility.Collapsed;
        listGrid.Children.Add(MediaSidePanel);

        FolderTree.SelectedItemChanged += OnFolderPicked;
        Grid.SetColumn(FolderTree, 1);
        listGrid.Children.Add(FolderTree);

        TreeSplitter.Width = 5;
        TreeSplitter.Cursor = Cursors.SizeWE;
        TreeSplitter.DragDelta += OnTreeSplitterDrag;
        TreeSplitter.DragCompleted += OnTreeSplitterDone;
        TreeSplitter.MouseDoubleClick += OnTreeSplitterReset;
        Grid.SetColumn(TreeSplitter, 2);
        listGrid.Children.Add(TreeSplitter);

        ColName.Header = "이름";
        ColName.DisplayMemberBinding = new Binding(nameof(EntryRow.Shown));
        ColWhere.Header = "위치";
        ColWhere.DisplayMemberBinding = new Binding(nameof(EntryRow.Location));
        ColPacked.Header = "압축 크기";
        ColPacked.DisplayMemberBinding = new Binding(nameof(EntryRow.PackedText));
        ColDate.Header = "날짜";
        ColDate.DisplayMemberBinding = new Binding(nameof(EntryRow.DateText));
        var entryColumns = new GridView();
        entryColumns.Columns.Add(ColName);
        entryColumns.Columns.Add(ColWhere);
        entryColumns.Columns.Add(ColPacked);
        entryColumns.Columns.Add(ColDate);
        EntryList.View = entryColumns;
        Grid.SetColumn(EntryList, 3);
        listGrid.Children.Add(EntryList);

        // 미디어 작업 자리
        MediaRemoveButton.Content = "빼기";
        MediaClearButton.Content = "모두 빼기";
        MediaItemButton.Content = "항목";
        MediaAddButton.Content = "더하기";
        MediaDetailButton.Content = "자세히";
        var mediaStack = new StackPanel { Margin = new Thickness(8) };
        var mediaButtons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { MediaRemoveButton, MediaClearButton, MediaItemButton, MediaAddButton, MediaDetailButton })
        {
            button.Margin = new Thickness(0, 0, 6, 0);
            mediaButtons.Children.Add(button);
        }
        mediaStack.Children.Add(mediaButtons);
        mediaStack.Children.Add(MediaInText);
        mediaStack.Children.Add(MediaOutText);
        MediaPresetBox.MinWidth = 220;
        MediaOwnClearButton.Content = "내 설정 지우기";
        var presetLine = new StackPanel { Orientation = Orientation.Horizontal };
        presetLine.Children.Add(MediaPresetBox);
        presetLine.Children.Add(MediaOwnClearButton);
        mediaStack.Children.Add(presetLine);
        MediaStreamRow.Orientation = Orientation.Horizontal;
        MediaStreamRow.Children.Add(MediaStreamBox);
        mediaStack.Children.Add(MediaStreamRow);
        mediaStack.Children.Add(MediaAfterBox);
        mediaStack.Children.Add(MediaSummary);

        MediaFolderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MediaFolderRow.ColumnDefinitions.Add(new ColumnDefinition());
        MediaFolderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MediaFolderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MediaNextToSourceBox.Content = "원본 옆에 저장";
        MediaPickFolderButton.Content = "고르기";
        MediaOpenFolderButton.Content = "폴더 열기";
        Grid.SetColumn(MediaOutFolderBox, 1);
        Grid.SetColumn(MediaPickFolderButton, 2);
        Grid.SetColumn(MediaOpenFolderButton, 3);
        MediaFolderRow.Children.Add(MediaNextToSourceBox);
        MediaFolderRow.Children.Add(MediaOutFolderBox);
        MediaFolderRow.Children.Add(MediaPickFolderButton);
        MediaFolderRow.Children.Add(MediaOpenFolderButton);
        mediaStack.Children.Add(MediaFolderRow);

        MediaJoinRow.ColumnDefinitions.Add(new ColumnDefinition());
        MediaJoinRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        MediaJoinPickButton.Content = "고르기";
        Grid.SetColumn(MediaJoinPickButton, 1);
        MediaJoinRow.Children.Add(MediaJoinNameBox);
        MediaJoinRow.Children.Add(MediaJoinPickButton);
        mediaStack.Children.Add(MediaJoinRow);

        MediaTrialButton.Content = "미리 해 보기";
        MediaStartButton.Content = "시작";
        var startLine = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        startLine.Children.Add(MediaTrialButton);
        startLine.Children.Add(MediaStartButton);
        mediaStack.Children.Add(startLine);
        MediaStage.Children.Add(mediaStack);
        MediaStage.Visibility = Visibility.Collapsed;

        PdfStage.Visibility = Visibility.Collapsed;
        Grid.SetRow(PdfStage, 2);   // 미디어 칸처럼 파일 표 아래 종류별 자리(StageRow)에 — 쪽 그림 · 도구줄 · 저장이 그 높이를 다 쓴다
        cardGrid.Children.Add(PdfStage);

        // 빈 화면 안내와 최근 항목
        DropHint.HorizontalAlignment = HorizontalAlignment.Center;
        DropHint.VerticalAlignment = VerticalAlignment.Center;
        DropHint.Children.Add(DropArtHost);
        var hintOpenFile = new Button { Content = "파일 열기", Margin = new Thickness(0, 0, 6, 0) };
        hintOpenFile.Click += OnOpenFileClick;
        var hintOpenFolder = new Button { Content = "폴더 열기" };
        hintOpenFolder.Click += OnOpenFolderClick;
        var hintButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        hintButtons.Children.Add(hintOpenFile);
        hintButtons.Children.Add(hintOpenFolder);
        DropHint.Children.Add(hintButtons);
        RecentClearLink.Content = "목록 지우기";
        RecentClearLink.HorizontalAlignment = HorizontalAlignment.Right;
        RecentClearLink.Click += OnRecentClearClick;
        var recentButton = new FrameworkElementFactory(typeof(Button));
        recentButton.SetBinding(ContentControl.ContentProperty, new Binding(nameof(RecentRow.Name)));
        recentButton.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(RecentRow.Path)));
        recentButton.SetBinding(FrameworkElement.TagProperty, new Binding(nameof(RecentRow.Path)));
        recentButton.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnRecentClick));
        RecentList.ItemTemplate = new DataTemplate(typeof(RecentRow)) { VisualTree = recentButton };
        RecentPanel.Margin = new Thickness(0, 12, 0, 0);
        RecentPanel.Children.Add(RecentClearLink);
        RecentPanel.Children.Add(RecentList);
        DropHint.Children.Add(RecentPanel);
        Grid.SetColumnSpan(DropHint, 4);
        listGrid.Children.Add(DropHint);
        cardGrid.Children.Add(listGrid);

        // 종류별 미리보기
        StageNote.Margin = new Thickness(0, 0, 0, 4);
        StageImage.MaxHeight = 240;
        StageImage.Stretch = Stretch.Uniform;
        StageText.TextWrapping = TextWrapping.Wrap;
        StageTextScroll.MaxHeight = 240;
        StageTextScroll.Content = StageText;
        var stageStack = new StackPanel { Margin = new Thickness(8) };
        stageStack.Children.Add(StageNote);
        stageStack.Children.Add(StageImage);
        stageStack.Children.Add(StageTextScroll);
        stageStack.Children.Add(MediaStage);
        KindStage.Child = stageStack;
        KindStage.Visibility = Visibility.Collapsed;
        Grid.SetRow(KindStage, 2);
        cardGrid.Children.Add(KindStage);

        ContentCard.Margin = new Thickness(8, 0, 8, 4);
        ContentCard.BorderThickness = new Thickness(1);
        ContentCard.SetResourceReference(Border.BackgroundProperty, "Surface");
        ContentCard.SetResourceReference(Border.BorderBrushProperty, "Line");
        ContentCard.Child = cardGrid;

        // 끌어다 놓을 때의 가림막
        DragVeil.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF));
        DragVeil.Visibility = Visibility.Collapsed;
        DragVeilIcon.Width = 48;
        DragVeilIcon.Height = 48;
        DragVeilIcon.Stretch = Stretch.Uniform;
        DragVeilIcon.Stroke = Brushes.SteelBlue;
        var veilStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        veilStack.Children.Add(DragVeilIcon);
        veilStack.Children.Add(DragVeilTitle);
        veilStack.Children.Add(DragVeilDetail);
        DragVeil.Children.Add(veilStack);

        // 작업 목록
        var jobStack = new StackPanel { Margin = new Thickness(8) };
        jobStack.Children.Add(JobHead);
        jobStack.Children.Add(JobList);
        JobPanel.Child = jobStack;
        JobPanel.Visibility = Visibility.Collapsed;

        // 상태줄
        var statusBar = new Grid { Margin = new Thickness(10, 4, 10, 6) };
        statusBar.ColumnDefinitions.Add(new ColumnDefinition());
        statusBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StatusDot.Width = 8;
        StatusDot.Height = 8;
        StatusDot.Fill = Brushes.Gray;
        StatusDot.Margin = new Thickness(0, 0, 6, 0);
        StatusText.VerticalAlignment = VerticalAlignment.Center;
        RepairLink.Content = "고치기";
        EditSaveLink.Content = "저장";
        UndoLink.Content = "되돌리기";
        RepairLink.Click += OnRepairLinkClick;
        EditSaveLink.Click += OnEditSaveClick;
        UndoLink.Click += OnUndoLinkClick;
        var leftStatus = new StackPanel { Orientation = Orientation.Horizontal };
        leftStatus.Children.Add(StatusDot);
        leftStatus.Children.Add(StatusText);
        foreach (var link in new[] { RepairLink, EditSaveLink, UndoLink })
        {
            link.Margin = new Thickness(8, 0, 0, 0);
            link.Visibility = Visibility.Collapsed;
            leftStatus.Children.Add(link);
        }
        statusBar.Children.Add(leftStatus);

        ElevatedBanner.Visibility = Visibility.Collapsed;
        UpdateBanner.Visibility = Visibility.Collapsed;
        UpdateBanner.Cursor = Cursors.Hand;
        UpdateBanner.MouseLeftButtonUp += OnUpdateBannerClick;
        EchoLink.Cursor = Cursors.Hand;
        EchoLink.MouseLeftButtonUp += OnEchoClick;
        JobBar.Width = 120;
        JobBar.Height = 6;
        JobBar.Visibility = Visibility.Collapsed;
        var rightStatus = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var text in new[] { ElevatedBanner, UpdateBanner, EchoLink, SelectionText })
        {
            text.Margin = new Thickness(8, 0, 0, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            rightStatus.Children.Add(text);
        }
        JobBar.Margin = new Thickness(8, 0, 0, 0);
        rightStatus.Children.Add(JobBar);
        Grid.SetColumn(rightStatus, 1);
        statusBar.Children.Add(rightStatus);

        // 뿌리
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition());
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(CommandBar, 1);
        Grid.SetRow(SearchRow, 2);
        Grid.SetRow(ContentCard, 3);
        Grid.SetRow(JobPanel, 4);
        Grid.SetRow(statusBar, 5);
        Grid.SetRow(DragVeil, 1);
        Grid.SetRowSpan(DragVeil, 5);
        RootGrid.Children.Add(TitleBar);
        RootGrid.Children.Add(CommandBar);
        RootGrid.Children.Add(SearchRow);
        RootGrid.Children.Add(ContentCard);
        RootGrid.Children.Add(JobPanel);
        RootGrid.Children.Add(statusBar);
        RootGrid.Children.Add(DragVeil);

        WindowFrame.SetResourceReference(Border.BackgroundProperty, "Bg");
        WindowFrame.SetResourceReference(Border.BorderBrushProperty, "Line");
        WindowFrame.Child = RootGrid;
        Content = WindowFrame;
    }

    /// <summary>
    /// Produces a password-protected copy of the one picked PDF. The suggested name appends "_잠금"
    /// to the source name in the same folder, so C:\docs\a.pdf becomes C:\docs\a_잠금.pdf.
    /// </summary>
    private void DoPdfLock()
    {
        var files = PickedOf(FileKind.Pdf);
        if (files.Count != 1) { StatusText.Text = "암호를 걸 PDF 를 하나만 끌어다 놓으세요"; return; }

        string password;
        // When the override delegate is set, it replaces the dialog and receives only the file
        // name. A null answer becomes an empty string, which the check below rejects.
        // _passwordAsked is counted in both branches before the answer is known, so a cancelled
        // dialog still counts as asked.
        if (_passwordOverride != null)
        {
            _passwordAsked++;
            password = _passwordOverride(Path.GetFileName(files[0])) ?? string.Empty;
        }
        else
        {
            var dialog = new PasswordDialog(Path.GetFileName(files[0]));
            OwnIfShown(dialog);
            _passwordAsked++;
            // ShowDialog returns a nullable bool, and anything other than true, including null, is
            // treated as cancelling.
            if (dialog.ShowDialog() != true) { StatusText.Text = "그만두었습니다"; return; }
            password = dialog.Password;
        }
        if (password.Length == 0)
        { StatusText.Text = "암호가 비어 있습니다"; return; }

        // GetDirectoryName returns null for a root path, in which case "." (the current directory)
        // is used.
        var suggested = Path.Combine(Path.GetDirectoryName(files[0]) ?? ".",
            Path.GetFileNameWithoutExtension(files[0]) + "_잠금.pdf");
        var output = AskSavePath("암호를 건 PDF 로 저장", "PDF|*.pdf", suggested);
        // A null path means the save was declined; the method returns without touching StatusText.
        if (output is null) return;

        // Errors reported in built.Error and thrown exceptions, such as read or write failures,
        // end in the same status line. The output file is written only when Error is null.
        try
        {
            // 열 암호와 권한 암호를 같게 둡니다.
            var built = DradeRa.Core.Formats.Pdf.PdfWriter.Encrypt(
                File.ReadAllBytes(files[0]), password, password);
            if (built.Error != null)
            { StatusText.Text = "암호를 걸지 못했습니다 - " + Labels.ErrorLine(built.Error); return; }
            File.WriteAllBytes(output, built.Data);
            StatusText.Text = "암호를 걸었습니다: " + Path.GetFileName(output);
        }
        catch (Exception ex)
        { StatusText.Text = "암호를 걸지 못했습니다 - " + Labels.ErrorLine(ex); }
    }

    /// <summary>PDF 굳히기 — 각 쪽을 그림으로 그려 새 PDF 로 만듭니다. 글자는 그림이 됩니다.</summary>
    private async void DoPdfFlatten()
    {
        // This is async void, so nothing awaits it and it returns to the UI at the first await.
        var files = PickedOf(FileKind.Pdf);
        if (files.Count != 1) { StatusText.Text = "굳힐 PDF 를 하나만 끌어다 놓으세요"; return; }

        StatusText.Text = "쪽을 그리는 중입니다";
        // The await resumes on the UI thread, which is why StatusText can be set directly
        // afterwards.
        var rendered = await PdfRenderer.RenderAsync(files[0], 1600);
        if (!rendered.Ok) { StatusText.Text = "못 굳혔습니다 - " + Labels.ErrorLine(rendered.Error); return; }
        if (rendered.Pages.Count == 0) { StatusText.Text = "그릴 쪽이 없습니다"; return; }

        // 쪽그림→임시 jpg→이미지 PDF. 번호를 0 으로 채워 이름 순서가 쪽 순서가 되게 합니다.
        var dir = Path.Combine(Path.GetTempPath(), "dradera-flatten-" + Guid.NewGuid().ToString("N"));
        var jpgs = new List<string>();
        try
        {
            Directory.CreateDirectory(dir);
            for (var i = 0; i < rendered.Pages.Count; i++)
            {
                // Page index 0 becomes "0001.jpg" and index 11 becomes "0012.jpg". Formatting with
                // InvariantCulture keeps the digits independent of the user's locale.
                var path = Path.Combine(dir, (i + 1).ToString("D4", System.Globalization.CultureInfo.InvariantCulture) + ".jpg");
                var jpg = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
                jpg.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rendered.Pages[i]));
                using (var stream = File.Create(path)) jpg.Save(stream);
                jpgs.Add(path);
            }
        }
        catch (Exception ex) { StatusText.Text = "못 굳혔습니다 - " + Labels.ErrorLine(ex); return; }

        // No save dialog is shown here; the destination is fixed beside the source with "_굳힘"
        // appended.
        var destination = Path.Combine(Path.GetDirectoryName(files[0]) ?? ".",
            Path.GetFileNameWithoutExtension(files[0]) + "_굳힘.pdf");
        // The jpg paths go to a queued "img-topdf" job run by PdfWorkerFileName with empty
        // options. The method returns before the PDF exists, so the status shown is only the
        // queued description.
        QueueImage("img-topdf", jpgs, destination, new Dictionary<string, string>(),
            "그림으로 굳히기: " + rendered.Pages.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "쪽 (글자는 그림이 되어 찾기·복사가 안 됩니다)", PdfWorkerFileName);
    }

    /// <summary>PDF 에 도장 찍기 — 그림 한 장을 쪽마다 얹습니다.</summary>
    private void DoPdfStamp()
    {
        var files = PickedOf(FileKind.Pdf);
        if (files.Count != 1) { StatusText.Text = "도장을 찍을 PDF 를 하나만 끌어다 놓으세요"; return; }

        string? stampPath;
        // In quiet mode the stamp picture comes from _selfTestStampImage instead of a dialog, and
        // an empty value stops with a prompt.
        if (IsQuiet())
        {
            if (string.IsNullOrEmpty(_selfTestStampImage))
            { StatusText.Text = "도장으로 쓸 그림을 고르세요"; return; }
            stampPath = _selfTestStampImage;
        }
        else
        {
            var pick = new OpenFileDialog { Title = "도장·서명 그림 고르기", Filter = "그림 파일|*.png;*.jpg;*.jpeg;*.bmp|모든 파일|*.*" };
            if (pick.ShowDialog() != true) { StatusText.Text = "그만두었습니다"; return; }
            stampPath = pick.FileName;
        }

        var suggested = Path.Combine(Path.GetDirectoryName(files[0]) ?? ".",
            Path.GetFileNameWithoutExtension(files[0]) + "_도장.pdf");
        var output = AskSavePath("도장을 찍은 PDF 로 저장", "PDF|*.pdf", suggested);
        if (output is null) return;

        try
        {
            // OnLoad caching makes EndInit read the whole file, so the bitmap does not keep the
            // file open afterwards. new Uri needs an absolute path; a relative one throws and is
            // caught below.
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(stampPath!);
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();

            byte[] bytes;
            using (var stream = new MemoryStream())
            {
                var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 92 };
                // JPEG 는 투명을 담지 못하므로 흰 바탕에 깝니다(투명한 PNG 가 검은 네모가 되지 않게).
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(
                    DradeRa.Media.ImageOps.HasAlpha(image) ? DradeRa.Media.ImageOps.FlattenOntoWhite(image) : image));
                enc.Save(stream);
                bytes = stream.ToArray();
            }

            // The pixel size comes from the loaded bitmap. IsJpeg matches the encoder used above.
            var stamp = new DradeRa.Core.Formats.Pdf.StampImage
            {
                Data = bytes,
                Width = image.PixelWidth,
                Height = image.PixelHeight,
                IsJpeg = true,
                IsGray = false,
            };
            // The stamp is placed on every page at full opacity.
            var options = new DradeRa.Core.Formats.Pdf.StampOptions
            { Position = 3, WidthPt = 96, Margin = 28, Opacity = 1.0, OnlyFirstPage = false };

            // On success the status line reports the page count the stamper returns.
            var built = DradeRa.Core.Formats.Pdf.PdfStamp.Add(File.ReadAllBytes(files[0]), stamp, options);
            if (built.Error != null)
            { StatusText.Text = "도장을 못 찍었습니다 - " + Labels.ErrorLine(built.Error); return; }
            File.WriteAllBytes(output, built.Data);
            StatusText.Text = "도장을 찍었습니다: " + Path.GetFileName(output)
                + " · " + built.PageCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "쪽";
        }
        catch (Exception ex)
        { StatusText.Text = "도장을 못 찍었습니다 - " + Labels.ErrorLine(ex); }
    }

    /// <summary>대기 중인 일 하나 — 종류에 맞는 요청 하나를 듭니다.</summary>
    private sealed class PendingWork
    {
        public ExtractRequest Extract;
        public CompressRequest Compress;
        public TestWork Test;
        public JobRequest Image;
        public List<string>? Duplicates;
        public DradeRa.Core.Formats.Zip.ZipEditPlan Edit;
        public ArchiveConvertRequest Convert;
        /// <summary>
        /// This delegate receives a progress sink and a cancellation token and returns the status
        /// text to show, in the same shape SlowProbe.Body builds.
        /// </summary>
        public Func<OpProgress, CancellationToken, string>? Body;
        public bool KnowsPasswordAtCall;
        public string? PasswordAtCall;
        public string JobId = string.Empty;
        public string ImageWorker = ImageWorkerFileName;
        public string EditArchive = string.Empty;
        public string What = string.Empty;
    }

    /// <summary>작업 줄 하나의 진행 상태.</summary>
    private sealed class LaneRun
    {
        /// <summary>
        /// Crashed and Finished are kept separately, and Finish is an optional callback that takes
        /// a bool.
        /// </summary>
        public JobTicket Ticket;
        public bool Crashed;
        public bool Finished;
        public Action<bool>? Finish;
        public string Said = string.Empty;
    }

    /// <summary>자기검사용 느린 일 — 시작·끝·취소를 적어 둡니다.</summary>
    private sealed class SlowProbe
    {
        /// <summary>
        /// These flags are written on the worker thread and read from another thread. Volatile
        /// makes each write visible without a lock. Each timestamp is stored before its flag is
        /// set, so a reader that sees Started or Ended as true also sees the matching time.
        /// </summary>
        public volatile bool Started;
        public volatile bool Ended;
        public volatile bool SawCancel;
        public long StartedAt;
        public long EndedAt;

        /// <summary>
        /// Returns a closure that writes into this instance, so two bodies from the same probe
        /// share the same fields. With millis 500, the loop ends about 500 ms after it starts, or
        /// at the next 15 ms poll after cancellation, and the returned text tells the two cases
        /// apart.
        /// </summary>
        public Func<OpProgress, CancellationToken, string> Body(int millis) => (step, token) =>
        {
            StartedAt = Environment.TickCount64;
            Started = true;
            var until = StartedAt + millis;
            // TickCount64 does not wrap, so the deadline comparison stays valid however long the
            // process has run.
            while (Environment.TickCount64 < until)
            {
                if (token.IsCancellationRequested) { SawCancel = true; break; }
                Thread.Sleep(15);
            }
            EndedAt = Environment.TickCount64;
            Ended = true;
            return SawCancel ? "멈췄습니다 (자기검사의 느린 일)" : "자기검사의 느린 일을 마쳤습니다";
        };
    }

    /// <summary>시작할 때 한꺼번에 받은 일들의 묶음.</summary>
    private sealed class StartupBatchRun
    {
        /// <summary>
        /// Items keeps the arrival order. ByJob finds the same items by job id using ordinal,
        /// case-sensitive comparison.
        /// </summary>
        public int Others;
        public readonly List<StartupBatchItem> Items = new();
        public readonly Dictionary<string, StartupBatchItem> ByJob = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Mirrors the Win32 FLASHWINFO structure that FlashWindowEx takes. Field order and sizes must
    /// match the native layout, nint keeps hwnd pointer-sized on both 32-bit and 64-bit, and cbSize
    /// must hold the structure's size.
    /// </summary>
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }
}

/// <summary>표의 한 줄.</summary>
public sealed class EntryRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// Only Location, PackedText and DateText raise PropertyChanged. Name, Shown, Folder, SizeText
    /// and IsDirectory do not, so changing them after binding leaves the table unchanged, including
    /// the name column, which binds Shown.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; set; } = string.Empty;
    public string Shown { get; set; } = string.Empty;
    public string Folder { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }

    private string _location = string.Empty;
    public string Location
    {
        get => _location;
        // An equal value raises no event, which avoids redundant refreshes of the bound cell.
        set { if (_location != value) { _location = value; PropertyChanged?.Invoke(this, new(nameof(Location))); } }
    }

    public string SizeText { get; set; } = string.Empty;

    private string _packed = string.Empty;
    public string PackedText
    { get => _packed; set { if (_packed != value) { _packed = value; PropertyChanged?.Invoke(this, new(nameof(PackedText))); } } }

    private string _dateText = string.Empty;
    public string DateText
    { get => _dateText; set { if (_dateText != value) { _dateText = value; PropertyChanged?.Invoke(this, new(nameof(DateText))); } } }

    /// <summary>줄 그림 — 폴더와 파일 종류에 맞는 그림.</summary>
    public ImageSource? Icon => ShellIcons.For(Name, IsDirectory);
}

/// <summary>최근 항목 한 줄.</summary>
public sealed class RecentRow
{
    /// <summary>
    /// In the recent list template, Path fills both the tooltip and the button Tag, and Name is the
    /// button content. None of these properties notify on change.
    /// </summary>
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string When { get; set; } = string.Empty;
    public bool IsFolder { get; set; }
    public ImageSource? Icon => ShellIcons.For(Name, IsFolder);
}

/// <summary>작업 목록의 한 줄.</summary>
public sealed class JobRow
{
    /// <summary>
    /// These are plain properties with no change notification, so a bound job line shows the values
    /// it had when it was bound.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string StateText { get; set; } = string.Empty;
    public string PercentText { get; set; } = string.Empty;
}

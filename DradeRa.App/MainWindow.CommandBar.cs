using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DradeRa.Contracts;
using DradeRa.Core;
using DradeRa.Core.Config;
using DradeRa.Ui;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;

namespace DradeRa.App;

/// <summary>
/// The resting surface.
/// </summary>
public partial class MainWindow : Window
{
    private void RememberRecent(string path)
    {
        if (IsQuiet() && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRADERA_SETTINGS"))) return;
        try
        {
            Core.Config.SettingsStore.AddRecent(path, DateTime.UtcNow);
        }
        catch (Exception) { }   // a failed write is not worth failing an open over
    }

    /// <summary>
    /// Fills the opening surface with what was opened before.
    /// </summary>
    private void RefreshRecent()
    {
        var entries = new List<RecentEntry>(SettingsStore.Current.Recent);
        Func<List<RecentRow>> compute = () =>
        {
            var candidates = new List<string>();
            var openedAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                candidates.Add(entry.Path);
                openedAt[entry.Path] = entry.OpenedUtc;
            }

            var rows = new List<RecentRow>();
            foreach (string path in RecentFiles.Prune(candidates, p => File.Exists(p) || Directory.Exists(p)))
            {
                bool folder = Directory.Exists(path);
                string trimmed = path.TrimEnd('\\', '/');
                string name = Path.GetFileName(trimmed);
                DateTime opened = openedAt.TryGetValue(path, out var stored) ? stored : DateTime.UtcNow;
                rows.Add(new RecentRow
                {
                    Path = path,
                    Name = name.Length > 0 ? name : path,
                    IsFolder = folder,
                    When = RelativeTime.Format(opened.ToLocalTime(), DateTime.Now) + " · " + FolderLabel(trimmed),
                });
                if (rows.Count >= 4) break;     // one column's first row; the rest is FitHome's call
            }
            return rows;
        };
        Action<List<RecentRow>> show = rows =>
        {
            _recentAll.Clear();
            _recentAll.AddRange(rows);
            RecentPanel.Visibility = _recentAll.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            FitHome();
        };
        // Computed off the UI thread: checking each path against the disc
        // must not hold the window.
        if (IsQuiet()) { show(compute()); return; }
        Task.Run(compute).ContinueWith(t =>
        {
            if (t.Status != TaskStatus.RanToCompletion) return;
            var rows = t.Result;
            Dispatcher.BeginInvoke(() => show(rows));
        });
    }

    private static string FolderLabel(string path)
    {
        string dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir)) return string.Empty;
        string name = Path.GetFileName(dir.TrimEnd('\\', '/'));
        return name.Length > 0 ? name : dir.TrimEnd('\\', '/');
    }

    /// <summary>
    /// Decides how many recents to show from the room allowed across the page,
    /// and whether the art still fits in the height that is left.
    /// </summary>
    private void FitHome()
    {
        double width = ContentCard.ActualWidth;
        double height = ContentCard.ActualHeight;
        int columns = width > 0 ? Math.Max(1, (int)((width - 2 - 36) / 218)) : 4;   // panel border + padding, column pitch
        int maxRows = Math.Min(4, columns);
        int want = Math.Min(maxRows, _recentAll.Count);

        bool same = _recentRows.Count == want;
        for (int i = 0; same && i < want; i++) same = ReferenceEquals(_recentRows[i], _recentAll[i]);
        if (!same)
        {
            _recentRows.Clear();
            for (int i = 0; i < want; i++) _recentRows.Add(_recentAll[i]);
        }

        if (height <= 0) return;   // not laid out yet
        double recentHeight = RecentPanel.Visibility == Visibility.Visible ? 112 : 0;
        double roomForArt = height - 2 - recentHeight - 32;
        DropArtHost.Visibility = roomForArt >= 360 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRecentClick(object sender, RoutedEventArgs e)
    {
        string path = (sender as FrameworkElement)?.Tag as string ?? string.Empty;
        if (path.Length == 0) return;
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            StatusText.Text = "그 파일이 지금은 없습니다 — 옮겼거나 지웠을 수 있습니다";
            RefreshRecent();
            return;
        }
        AcceptPaths(new[] { path });
    }

    private void OnRecentClearClick(object sender, RoutedEventArgs e)
    {
        SettingsStore.ClearRecent();
        RefreshRecent();
        StatusText.Text = "최근 파일 목록을 비웠습니다";
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        OpenHelp();
    }

    private void OpenHelp()
    {
        var help = new HelpWindow();
        OwnIfShown(help);
        help.ShowDialog();
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        // A quiet run shows no dialog; it reports where the settings live.
        if (IsQuiet()) { StatusText.Text = "설정: " + SettingsStore.Path; return; }

        var dialog = new SettingsWindow();
        dialog.CapsText.Text = _capsText;
        OwnIfShown(dialog);
        if (dialog.ShowDialog() != true || dialog.Result == null) return;

        StatusText.Text = "설정을 담았습니다";
    }

    private static double ClampTree(double width)
    {
        if (double.IsNaN(width) || width <= 0) return 220;
        return Math.Max(TreeMinWidth, Math.Min(480, width));
    }

    private void OnTreeSplitterDrag(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        _treePreferred = ClampTree(TreeColumn.Width.Value + e.HorizontalChange);
        FitColumns();
    }

    private void OnTreeSplitterDone(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        RememberTreeWidth();
    }

    private void OnTreeSplitterReset(object sender, MouseButtonEventArgs e)
    {
        _treePreferred = 220;
        FitColumns();
        RememberTreeWidth();
        e.Handled = true;
    }

    private void RememberTreeWidth()
    {
        if (IsQuiet() && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRADERA_SETTINGS"))) return;
        SettingsStore.SetFolderTreeWidth((int)Math.Round(_treePreferred));
    }

    /// <summary>
    /// Sizes the name column against the room actually left, so the path column
    /// keeps its floor on a narrow window instead of being squeezed to nothing.
    ///
    /// The tree takes what the user dragged it to, but never pushes the rows
    /// past their floor: a window narrowed after a wide tree was chosen has to
    /// give the tree room back rather than clip both columns.
    /// </summary>
    private void FitColumns()
    {
        if (ColName == null || ColWhere == null) return;
        // ActualWidth is 0 on the first layout pass; fall back to the shot
        // width then.
        double available = (ActualWidth > 0 ? ActualWidth : _shotWidth)
            - WindowFrame.Margin.Left - WindowFrame.Margin.Right
            - WindowFrame.BorderThickness.Left - WindowFrame.BorderThickness.Right
            - ContentCard.Margin.Left - ContentCard.Margin.Right
            - 2            // the card's own Thickness(1)
            - EntryList.Margin.Left - EntryList.Margin.Right;

        double treeWidth = 0;
        if (FolderTree.Visibility == Visibility.Visible)
        {
            double ceiling = available - 550 - 7;
            treeWidth = Math.Max(TreeMinWidth, Math.Min(_treePreferred, ceiling));
            if (Math.Abs(TreeColumn.Width.Value - treeWidth) > 0.5)
                TreeColumn.Width = new GridLength(treeWidth);
            treeWidth += 7;
        }

        // Fitted before the list is measured, since the list takes what the
        // stage leaves.
        FitMediaStage();

        double stageWidth = MediaSidePanel.Visibility == Visibility.Visible
            ? MediaSidePanel.Width + MediaSidePanel.Margin.Left + MediaSidePanel.Margin.Right
            : 0;

        double listWidth = available - treeWidth - stageWidth;
        if (listWidth <= 0) return;

        // 324 is the other columns and 26 is what ListView paints at the
        // edges of a bordered list even with no scrollbar.
        double name = listWidth - 324 - 26;
        if (name < 200) name = 200;

        // While an archive is open the path column gives its room to the
        // name column.
        if (_currentArchive.Length > 0)
        {
            ColWhere.Width = 0;
            ColName.Width = name;
        }
        else
        {
            double where = Math.Max(TreeMinWidth, name * 0.45);
            ColWhere.Width = where;
            ColName.Width = Math.Max(180, name - where);
        }
    }

    private void RebuildActionList()
    {
        _actions.Clear();
        PrimaryBar.Children.Clear();
        MoreMenu.Items.Clear();

        // Actions without an id, and later repeats of an id, are skipped.
        var byId = new Dictionary<string, SuggestedAction>(StringComparer.Ordinal);
        var bar = new List<string>();
        for (int i = 0; i < _allActions.Count; i++)
        {
            SuggestedAction action = _allActions[i];
            if (action.Id != null && !byId.ContainsKey(action.Id))
            {
                byId[action.Id] = action;
                bar.Add(action.Id);
                _actions.Add(action);
            }
        }

        // Extract folds its choices into one split button, so the bar is sized
        // by the commands rather than by every variant.
        var grouped = new List<string>();
        if (_kindKey == "archive" && bar.Contains("extract.here"))
        {
            foreach (string id in ExtractGroup)
            {
                if (bar.Remove(id)) grouped.Add(id);
            }
        }

        // A same-format repack hangs off the overflow as one row rather than
        // competing for a slot in the bar.
        string sameFormatId = _sameFormatAction != null && bar.Remove(_sameFormatAction) ? _sameFormatAction : null;

        string rankKey = _kindKey;

        // Media ranks by the current work mode and only offers the actions
        // that mode allows.
        if (_kindKey == "media")
        {
            EnsureMediaModeLoaded();
            bar = new List<string>(MediaModes.FilterActions(_mediaMode, bar));

            rankKey = MediaModes.RankKey(_mediaMode);
            if (byId.TryGetValue("media.detail", out var detail))
            {
                byId["media.detail"] = new SuggestedAction
                {
                    Id = detail.Id,
                    Label = MediaModes.DetailLabel(_mediaMode),
                    Primary = detail.Primary,
                    Available = detail.Available,
                };
            }
        }

        if (_kindKey == "pdf") bar.Remove("pdf.pages");

        var split = ActionRank.Split(rankKey, bar);

        var primary = split.Primary;
        bool hotspotPlaced = false;   // the surface's first action earns a hotspot
        for (int i = 0; i < primary.Count; i++)
        {
            string id = primary[i];
            if (!byId.TryGetValue(id, out var action)) continue;

            bool hotspot = !hotspotPlaced && _kindKey != "media" && _kindKey != "pdf";
            hotspotPlaced = true;
            Button button = MakeBarButton(action, id == "extract.here" ? grouped : null, byId, hotspot);
            PrimaryBar.Children.Add(button);

            // A button with alternates gets its own arrow beside it.
            if (button.ContextMenu != null)
                PrimaryBar.Children.Add(MakeArrowButton(button, action.Label, hotspot));
        }

        for (int i = 0; i < split.Overflow.Count; i++)
        {
            string id = split.Overflow[i];
            if (byId.TryGetValue(id, out var action))
                MoreMenu.Items.Add(MakeMenuItem(action));
        }

        int extra = split.Overflow.Count;
        if (sameFormatId != null && byId.TryGetValue(sameFormatId, out var sameFormat))
        {
            MoreMenu.Items.Add(MakeMenuItem(sameFormat));
            extra++;
        }
        MoreButton.Visibility = extra > 0 ? Visibility.Visible : Visibility.Collapsed;
        BarDivider.Visibility = PrimaryBar.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MoreActionsText.Text = "더 보기 (" + extra.ToString(CultureInfo.InvariantCulture) + ")";

        // A rebuild at the same width brings no size change, so the bar is
        // fitted once it has been laid out.
        Dispatcher.BeginInvoke(FitCommandBar, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Fits the resting bar to the window: first the search field narrows,
    /// then the command labels are hidden, so no command is clipped at the
    /// bar's edge.
    /// </summary>
    private void FitCommandBar()
    {
        if (CommandBar.Visibility != Visibility.Visible) return;

        SetBarLabels(true);
        SearchField.Width = 236;
        if (BarNeed() <= BarRoom()) { _barCompact = false; return; }

        SearchField.Width = 168;
        if (BarNeed() <= BarRoom()) { _barCompact = false; return; }

        SetBarLabels(false);
        _barCompact = true;
    }

    private static double Desired(FrameworkElement e)
    {
        if (e.Visibility == Visibility.Collapsed) return 0;
        InvalidateDeep(e);
        e.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return e.DesiredSize.Width;
    }

    private static void InvalidateDeep(DependencyObject node)
    {
        if (node is UIElement u) u.InvalidateMeasure();
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < n; i++) InvalidateDeep(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
    }

    /// <summary>What the bar needs and what the surface offers.</summary>
    private double BarNeed()
    {
        return Desired(PrimaryBar) + Desired(MoreButton);
    }

    private double BarRoom()
    {
        double width = ActualWidth > 0 ? ActualWidth : _shotWidth;
        return width - WindowFrame.Margin.Left - WindowFrame.Margin.Right
            - WindowFrame.BorderThickness.Left - WindowFrame.BorderThickness.Right
            - CommandBar.Margin.Left - CommandBar.Margin.Right
            - Desired(OpenButton) - Desired(BarDivider) - Desired(SearchRow)
            - 4;   // Grid ColumnSpacing
    }

    /// <summary>
    /// Hides or shows the word on each secondary command and on the More
    /// button; primary commands keep theirs.
    /// </summary>
    private void SetBarLabels(bool show)
    {
        var mode = show ? Visibility.Visible : Visibility.Collapsed;
        foreach (UIElement child in PrimaryBar.Children)
        {
            if (child is Button b
                && b.Tag is string
                && b.Style != base.TryFindResource("PrimaryButton")
                && b.Style != base.TryFindResource("SplitPrimaryMain")
                && b.Content is StackPanel sp)
            {
                foreach (UIElement el in sp.Children)
                    if (el is TextBlock tb) tb.Visibility = mode;
            }
        }
        MoreActionsText.Visibility = mode;
    }

    private Button MakeBarButton(SuggestedAction a, List<string> grouped,
        Dictionary<string, SuggestedAction> byId, bool primary)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(Themed(new System.Windows.Shapes.Path
        {
            Data = (Geometry)new IconKeyConverter().Convert(a.Icon, typeof(Geometry), null, CultureInfo.InvariantCulture),
            StrokeThickness = 1.75,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        }, System.Windows.Shapes.Path.StrokeProperty, primary ? "OnAccent" : "InkSub"));
        row.Children.Add(new TextBlock
        {
            Text = a.Label,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // A command with grouped alternatives becomes a split button whose
        // arrow opens them.
        bool split = grouped != null && grouped.Count > 0;
        string style = primary
            ? (split ? "SplitPrimaryMain" : "PrimaryButton")
            : (split ? "SplitGhostMain" : "GhostButton");
        var button = new Button
        {
            Content = row,
            Tag = a.Id,
            IsEnabled = a.Available,
            Margin = new Thickness(0, 0, split ? 0 : (primary ? 10 : 4), 0),
            Style = (Style)FindResource(style),
            MinHeight = 36,
            Padding = new Thickness(primary ? 14 : 10, 7, primary ? 14 : 10, 7),
            ToolTip = (a.Shortcut != null && a.Shortcut.Length > 0)
                ? a.Label + "  " + a.Shortcut
                : a.Label,
        };
        button.Click += OnToolbarClick;

        if (split)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MakeMenuItem(a));
            for (int i = 0; i < grouped.Count; i++)
            {
                if (byId.TryGetValue(grouped[i], out var g)) menu.Items.Add(MakeMenuItem(g));
            }
            // Extract here also offers the favourite folders.
            if (string.Equals(a.Id, "extract.here", StringComparison.Ordinal))
                AddFavoriteMenuItems(menu);
            button.ContextMenu = menu;
        }
        return button;
    }

    /// <summary>
    /// The clickable second half of a split button; it opens the owner's menu.
    ///
    /// <paramref name="label"/> names what the island does; the arrow is what
    /// opens its other choices.
    /// </summary>
    private Button MakeArrowButton(Button owner, string label, bool primary)
    {
        var button = new Button
        {
            Content = Themed(new System.Windows.Shapes.Path
            {
                Data = (Geometry)FindResource("IconChevronDown"),
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Width = 9,
                Height = 9,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
            }, System.Windows.Shapes.Path.StrokeProperty, primary ? "OnAccent" : "InkMuted"),
            IsEnabled = owner.IsEnabled,
            Margin = new Thickness(0, 0, primary ? 10 : 4, 0),
            MinHeight = 36,
            Style = (Style)FindResource(primary ? "SplitPrimaryArrow" : "SplitGhostArrow"),
            ToolTip = label + " — 다른 길",
        };
        button.Click += (_, _) =>
        {
            if (owner.ContextMenu == null) return;
            owner.ContextMenu.PlacementTarget = button;
            owner.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            owner.ContextMenu.IsOpen = true;
        };
        return button;
    }

    private MenuItem MakeMenuItem(SuggestedAction a)
    {
        var item = new MenuItem
        {
            Header = a.Label,
            Tag = a.Id,
            IsEnabled = a.Available,
            InputGestureText = a.Shortcut ?? string.Empty,
            Icon = MenuIcon(a.Icon),
        };
        item.Click += OnToolbarClick;
        return item;
    }

    private static T Themed<T>(T element, DependencyProperty property, string key)
        where T : FrameworkElement
    {
        element.SetResourceReference(property, key);
        return element;
    }

    /// <summary>
    /// A menu row's icon, drawn the way the bar's own commands are: outline
    /// strokes in the muted ink colour. A row that found no path gets no
    /// icon at all rather than a stand-in.
    /// </summary>
    private System.Windows.Shapes.Path MenuIcon(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        if (!(TryFindResource("Icon" + key) is Geometry data)) return null;
        var path = new System.Windows.Shapes.Path
        {
            Data = data,
            StrokeThickness = 1.75,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
        };
        return Themed(path, System.Windows.Shapes.Path.StrokeProperty, "InkSub");
    }

    private void OnMoreActionsClick(object sender, RoutedEventArgs e)
    {
        OpenMenuOf(MoreButton);
    }

    private void OnOpenSplitClick(object sender, RoutedEventArgs e)
    {
        OpenMenuOf(OpenButton);
    }

    private static void OpenMenuOf(Button b)
    {
        if (b?.ContextMenu == null) return;
        b.ContextMenu.PlacementTarget = b;
        b.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        b.ContextMenu.IsOpen = true;
    }

    private int BarCommandCount()
    {
        int n = 0;
        foreach (UIElement child in PrimaryBar.Children)
        {
            if (child is Button b && b.Tag is string) n++;
        }
        return n;
    }

    private void ShowIdle()
    {
        _allRows.Clear();
        _rowSizes.Clear();
        SearchRow.Visibility = Visibility.Collapsed;
        SearchBox.Text = string.Empty;
        _currentArchive = string.Empty;
        _rows.Clear();
        _allActions.Clear();
        _kindKey = "other";
        _sameFormatAction = null;
        RebuildActionList();
        DropHint.Visibility = Visibility.Visible;
        HideArchiveWorkspace();
        HideKindWorkspace();
        EntryList.Visibility = Visibility.Collapsed;
        SetOpenedTitle(IdleTagline, null, false);
        StatusText.Text = "준비됨";
        JobBar.Visibility = Visibility.Collapsed;
        RefreshRecent();
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// The veil covers the whole window and names what the drop will do.
    /// </summary>
    private void OnDragEnterVeil(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var named = e.Data.GetData(DataFormats.FileDrop) as string[];
        var caption = UxText.ForDrag(named, p => Directory.Exists(p));
        DragVeilIcon.Data = TryFindResource("Icon" + caption.Icon) as Geometry;
        DragVeilTitle.Text = caption.Title;
        DragVeilDetail.Text = caption.Detail;
        DragVeil.Visibility = Visibility.Visible;
    }

    private void OnDragLeaveVeil(object sender, DragEventArgs e)
    {
        var p = e.GetPosition(this);
        if (p.X <= 0 || p.Y <= 0 || p.X >= ActualWidth || p.Y >= ActualHeight)
            DragVeil.Visibility = Visibility.Collapsed;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        DragVeil.Visibility = Visibility.Collapsed;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;

        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths == null || paths.Length == 0) return;
        AcceptPaths(paths);
        e.Handled = true;
    }
}

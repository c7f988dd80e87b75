using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DradeRa.Core.Config;
using DradeRa.Core.Ops;
using DradeRa.Ui;
using Microsoft.Win32;

namespace DradeRa.App;

// 여러 조각이 함께 쓰는 작은 손 — 대화상자 묻기, 놓인 파일 고르기, 압축파일 안 둘러보기, 창 자리.
public partial class MainWindow : Window
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>자기검사(--selftest)로 도는지 — 그때는 대화상자를 띄우지 않고 시험이 준 답을 씁니다.</summary>
    private static bool IsQuiet()
    {
        foreach (string a in Environment.GetCommandLineArgs())
            if (string.Equals(a, "--selftest", StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>놓인 것 가운데 그 종류의 파일만, 놓인 차례대로.</summary>
    private List<string> PickedOf(FileKind kind)
    {
        var picked = new List<string>();
        foreach (string path in _pendingSources)
            if (FileTypes.KindOf(path) == kind) picked.Add(path);
        return picked;
    }

    /// <summary>앞선 일 뒤에야 할 수 있는 일을 명령띠에 덧붙입니다 — 이미 있으면 그대로 둡니다.</summary>
    private void OfferAction(string id)
    {
        if (_allActions.Exists(a => a.Id == id)) return;
        _allActions.Add(FileTypes.ActionAfter(id));
        RebuildActionList();
    }

    /// <summary>이 창이 떠 있으면 대화상자의 주인으로 삼습니다(뜨기 전의 창은 주인이 될 수 없습니다).</summary>
    private void OwnIfShown(Window dialog)
    {
        if (IsLoaded && IsVisible) dialog.Owner = this;
    }

    /// <summary>저장할 곳을 묻습니다. 그만두면 null. 자기검사에서는 시험이 준 곳(없으면 권하는 곳).</summary>
    private string? AskSavePath(string title, string filter, string suggested)
    {
        if (IsQuiet()) return _selfTestSavePath.Length > 0 ? _selfTestSavePath : suggested;
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = Path.GetFileName(suggested),
            InitialDirectory = Path.GetDirectoryName(suggested) ?? string.Empty,
            OverwritePrompt = true,
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>열 파일을 묻습니다. 그만두면 null. 자기검사에서는 시험이 준 파일(없으면 null).</summary>
    private string? AskOpenPath(string title, string filter)
    {
        if (IsQuiet()) return _selfTestOpenPath.Length > 0 ? _selfTestOpenPath : null;
        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>원본 곁의 경로 — 원본 이름에서 확장자를 떼고 붙임말(확장자 포함)을 붙입니다.</summary>
    private static string SiblingPath(string source, string suffix) =>
        Path.Combine(Path.GetDirectoryName(source) ?? ".", Path.GetFileNameWithoutExtension(source) + suffix);

    /// <summary>원본 곁에 붙임말을 단 이름을 권하며 저장할 곳을 묻습니다. 그만두면 빈 글.</summary>
    private string SuggestSibling(string source, string suffix)
    {
        string suggested = SiblingPath(source, suffix);
        string ext = Path.GetExtension(suffix);
        string filter = ext.Length > 0 ? ext.TrimStart('.').ToUpperInvariant() + "|*" + ext : "모든 파일|*.*";
        return AskSavePath("저장할 곳 고르기", filter, suggested) ?? string.Empty;
    }

    /// <summary>
    /// 예·아니오를 묻습니다. 「예」만 참이고, 아니오·닫기는 모두 거짓입니다.
    /// 자기검사에서는 시험이 정해 둔 답을 쓰고, 정해 둔 답이 없으면 아무 일도 하지 않는 쪽(거짓)입니다.
    /// </summary>
    private bool Confirm(string question, string yes, string no, string icon, bool destructive)
    {
        if (_confirmOverride is not null) return _confirmOverride(question);
        if (IsQuiet()) return false;
        var dialog = new AskDialog(question, yes, no, icon, destructive);
        OwnIfShown(dialog);
        return dialog.ShowDialog() == true;
    }

    /// <summary>글 한 줄을 묻는 가장 작은 창입니다. 그만두면 빈 글. 자기검사에서는 묻지 않고 빈 글입니다.</summary>
    private string AskText(string title, string question)
    {
        if (IsQuiet()) return string.Empty;
        var box = new TextBox { Margin = new Thickness(0, 6, 0, 12) };
        var ok = new Button { Content = "확인", MinWidth = 80, IsDefault = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(new Button { Content = "취소", MinWidth = 80, Margin = new Thickness(0, 0, 8, 0), IsCancel = true });
        buttons.Children.Add(ok);
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(box);
        stack.Children.Add(buttons);
        var dialog = new Window
        {
            Title = title, Width = 400, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Content = stack,
        };
        ok.Click += (_, _) => dialog.DialogResult = true;
        box.Loaded += (_, _) => box.Focus();
        OwnIfShown(dialog);
        return dialog.ShowDialog() == true ? box.Text.Trim() : string.Empty;
    }

    private static string DescribeConvert(ArchiveConvertResult result) => ConvertSummary.Render(result);

    private static string DescribeEdit(ArchiveEditResult result) => EditReport.Render(result);

    // ── 압축파일 안 둘러보기 ──

    /// <summary>줄을 두 번 누르거나 Enter — 폴더면 들어가고 파일이면 엽니다. Backspace 는 위 폴더로.</summary>
    private void WireBrowse()
    {
        EntryList.MouseDoubleClick += (_, e) =>
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if (ItemsControl.ContainerFromElement(EntryList, e.OriginalSource as DependencyObject) is not ListViewItem item) return;
            if (item.DataContext is not EntryRow row) return;
            e.Handled = true;
            ActivateEntry(row);
        };
        EntryList.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && EntryList.SelectedItems.Count == 1 && EntryList.SelectedItem is EntryRow row)
            {
                e.Handled = true;
                ActivateEntry(row);
            }
            else if (e.Key == Key.Back && _currentArchive.Length > 0 && _folderFilter is not null)
            {
                e.Handled = true;
                GoToArchiveFolder(ArchiveBrowse.Parent(_folderFilter));
            }
        };
    }

    /// <summary>압축파일 안에서 그 폴더를 펼쳐 보입니다. null 이나 빈 글은 맨 위입니다.</summary>
    private void GoToArchiveFolder(string? folder)
    {
        string path = ArchiveTree.Normalize(folder);
        _folderFilter = path.Length == 0 ? null : path;
        ApplyFilter();
    }

    /// <summary>연 압축파일에 폴더가 하나라도 있는지 — 있으면 맨 위부터 폴더째 보입니다.</summary>
    private bool ArchiveHasFolders() =>
        _allRows.Exists(r => r.IsDirectory || ArchiveTree.Normalize(r.Name).Contains('/'));

    /// <summary>그 이름의 줄을 고릅니다. 지금 보이는 폴더에 없으면 그 줄이 든 폴더로 옮겨 갑니다.</summary>
    private void SelectEntryByName(string name)
    {
        EntryRow? row = FindRow(name);
        if (row is null && _currentArchive.Length > 0)
        {
            GoToArchiveFolder(ArchiveBrowse.Parent(name));
            row = FindRow(name);
        }
        if (row is null) return;
        EntryList.SelectedItems.Clear();
        EntryList.SelectedItem = row;
        EntryList.ScrollIntoView(row);

        EntryRow? FindRow(string wanted)
        {
            foreach (var r in _rows)
                if (string.Equals(r.Name, wanted, StringComparison.Ordinal)) return r;
            return null;
        }
    }

    /// <summary>
    /// 줄 하나를 엽니다. 폴더면 그 안으로 들어가고, 파일이면 임시 폴더에 꺼내 윈도가 고른 프로그램으로 엽니다.
    /// 꺼낸 것은 창을 닫거나 다음에 열 때 치웁니다.
    /// </summary>
    private void ActivateEntry(EntryRow entry)
    {
        if (_currentArchive.Length == 0) return;
        if (entry.IsDirectory)
        {
            GoToArchiveFolder(entry.Name);
            return;
        }
        if (!EnsurePassword(false)) { StatusText.Text = "암호를 받지 못해 열지 않았습니다"; return; }
        CleanOpenTemp();
        var dir = Path.Combine(Path.GetTempPath(), "dradera-open-" + Guid.NewGuid().ToString("N"));
        _openTempRoot = dir;
        var archive = _currentArchive;
        var name = entry.Name;
        var password = _archivePassword;
        var jobId = AddJob("열기: " + PickedExtract.Shown(entry.Shown), JobResource.Disk);
        StartOne(jobId, "꺼내는 중", (step, token) =>
        {
            var said = PickAndWrite(archive, new List<string> { name }, dir, step, token, password);
            var told = string.Empty;
            Dispatcher.Invoke(() => { told = OpenTaken(); });
            return told;

            string OpenTaken()
            {
                var path = EditSession.FindExtracted(dir, name);
                if (path is null) return "그 항목을 꺼내지 못했습니다 · " + said;
                _lastOpened = path;
                if (IsQuiet()) return "꺼냈습니다: " + Path.GetFileName(path);
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
                catch (Exception e) { return "여는 프로그램을 못 찾았습니다 - " + FirstLine(e.Message) + " · 꺼낸 파일: " + path; }
                return "열었습니다: " + Path.GetFileName(path);
            }
        });
    }

    // ── 창 자리 ──

    /// <summary>지난번 창 자리와 크기로 엽니다. 그 자리가 이제 어느 화면에도 걸치지 않으면 가운데에 엽니다.</summary>
    private void RestoreWindowPlace()
    {
        if (IsQuiet()) return;
        AppSettings s = SettingsStore.Current;
        if (s.WindowWidth < 200 || s.WindowHeight < 150) return;
        var place = new Rect(s.WindowLeft, s.WindowTop, s.WindowWidth, s.WindowHeight);
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        if (!place.IntersectsWith(screen)) return;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = place.Left;
        Top = place.Top;
        Width = place.Width;
        Height = place.Height;
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
    }

    /// <summary>창 자리와 크기를 남깁니다. 최대화·최소화 중이면 그 앞의 자리를 남깁니다.</summary>
    private void SaveWindowPlace()
    {
        if (IsQuiet() && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRADERA_SETTINGS"))) return;
        Rect place = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        // 한 번도 띄우지 않은 창(자기검사)에는 남길 자리가 없습니다.
        if (place.IsEmpty || double.IsNaN(place.Left) || double.IsNaN(place.Top) || place.Width <= 0 || place.Height <= 0) return;
        AppSettings s = SettingsStore.Current;
        s.WindowLeft = place.Left;
        s.WindowTop = place.Top;
        s.WindowWidth = place.Width;
        s.WindowHeight = place.Height;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        SettingsStore.Save(s);
    }

    // ── 이어 둔 손잡이 ──

    /// <summary>알림줄의 명령줄을 누르면 — 복사해 두어 명령 창에 붙여 넣게 합니다.</summary>
    private void OnEchoClick(object sender, MouseButtonEventArgs e)
    {
        if (_lastEcho.Length == 0) return;
        try
        {
            Clipboard.SetText(_lastEcho);
            StatusText.Text = "명령줄을 복사했습니다 — 명령 창에 붙여 넣으세요";
        }
        catch (Exception ex) { StatusText.Text = "복사하지 못했습니다 - " + FirstLine(ex.Message); }
    }

    /// <summary>프리셋 칸에서 고르면 — 그 프리셋이 모두에 쓰는 설정이 됩니다.</summary>
    private void OnMediaPresetPicked(object sender, SelectionChangedEventArgs e)
    {
        if (_mediaLoading || MediaPresetBox.SelectedItem is not string name) return;
        if (!_mediaPresets.TryGetValue(name, out var preset)) return;
        _mediaPresetShown = name;
        _mediaProfile = preset.Clone();
        SyncPresetTree();
        RefreshMediaStage();
    }

    /// <summary>지금 프리셋을 고른 파일들의 따로 설정으로 얹습니다.</summary>
    private void ApplyCommonToSelected()
    {
        var picked = SelectedMediaFiles();
        foreach (string path in picked) _perFileProfiles[path] = _mediaProfile.Clone();
        StatusText.Text = picked.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "개에 「" + _mediaPresetShown + "」 설정을 얹었습니다";
        RefreshMediaRows();
        RefreshMediaStage();
    }
}

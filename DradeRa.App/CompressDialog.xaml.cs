using System;
using System.Windows;
using System.Windows.Controls;
using DradeRa.Core.Config;
using DradeRa.Ui;

namespace DradeRa.App;

/// <summary>묶기 옵션 고르기 — 형식·강도·일꾼·다시 누르지 않기·조각 크기·암호를
/// 고릅니다. 고른 형식이 받지 않는 칸은 잠그고 왜 잠겼는지 알림 글을 냅니다.
/// 창을 열 때 설정에 저장된 기본값을 칸에 앉히고, Ok 가 고른 값을 속성에 적어
/// 건넵니다.</summary>
public partial class CompressDialog : Window
{
    /// <summary>
    /// These hold their defaults until Ok writes the picked values; Cancel leaves them untouched.
    /// </summary>
    public string Format { get; private set; } = "zip";
    public int Level { get; private set; } = 5;
    /// <summary>‘다시 누르지 않기’ 칸의 고름입니다. 기본은 켜짐이고, 창을 열 때
    /// 설정에 저장된 값을 앉힙니다.</summary>
    public bool FastArchiving { get; private set; } = true;

    public CompressDialog()
    {
        InitializeComponent();
        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;
        FormatBox.SelectionChanged += OnFormatChanged;
        VolumeBox.ItemsSource = VolumeChoice.All;
        VolumeBox.SelectedIndex = 0;
        VolumeBox.SelectionChanged += OnVolumeChanged;
        // Every keystroke re-checks the typed size so the note tracks it live.
        VolumeCustomBox.TextChanged += (_, _) => RefreshVolumeNote();
        ThreadBox.SelectionChanged += OnThreadChanged;
        ThreadRecommendedItem.Content = ThreadChoice.LabelOf(ThreadPreset.Recommended);
        ThreadOneItem.Content = ThreadChoice.LabelOf(ThreadPreset.OneThread);
        ThreadAllItem.Content = ThreadChoice.LabelOf(ThreadPreset.AllCpu);
        ThreadNote.Text = ThreadChoice.NoteOf(ThreadPreset.Recommended);
        // FormatBox and ThreadBox handlers are already attached, so the defaults placed here
        // refresh those boxes as they change.
        ApplyDefaults();       // 설정에 저장된 기본 형식·강도·일꾼·다시 누르지 않기
        LevelBox.SelectionChanged += (_, _) => ApplyChoices();
        // Needed because ApplyDefaults may change no selection at all, for example when settings
        // fail or match the start values. LevelBox's handler also attaches only after the
        // defaults.
        ApplyChoices();
        Loaded += (_, _) => PasswordBox.Focus();   // 암호가 첫 쓰임새 — 묶기 창 첫눈은 칸에 떨어짐
    }

    /// <summary>시험 전용: 형식과 강도를 골라 놓고 칸마다 켜짐/꺼짐과 알림 글을 한 줄로
    /// 돌려준다. 형식 순서는 Formats 표(0=zip 1=7z 2=tar 3=tgz 4=tbz2 5=txz 6=tzst
    /// 7=gz 8=bz2 9=xz 10=zst 11=sfx).</summary>
    internal string SelfTestState(string format, int level)
    {
        int i = System.Array.IndexOf(Formats, format);
        if (i < 0) return "그런 형식이 없습니다: " + format;
        FormatBox.SelectedIndex = i;
        // Same level mapping as ApplyDefaults: ≤ 0 weak, ≥ 9 strong, anything else normal.
        LevelBox.SelectedIndex = level <= 0 ? 0 : level >= 9 ? 2 : 1;
        return "형식 " + PickedFormat() + " | 강도칸 " + OnOff(LevelBox.IsEnabled)
             + " [" + (LevelNote.Visibility == Visibility.Visible ? LevelNote.Text : "") + "]"
             + " | 일꾼칸 " + OnOff(ThreadBox.IsEnabled) + " [" + ThreadNote.Text + "]"
             + " | 다시누르지않기 " + OnOff(FastBox.IsEnabled) + " [" + (FastNote.Visibility == Visibility.Visible ? FastNote.Text : "") + "]"
             + " | 조각칸 " + OnOff(VolumeBox.IsEnabled) + " [" + VolumeNote.Text + "]"
             + " | 암호칸 " + OnOff(PasswordBox.IsEnabled) + " [" + PasswordNote.Text + "]"
             + " | 하나만 " + (SingleNote.Visibility == Visibility.Visible ? "보임" : "숨김");
    }

    private static string OnOff(bool on) => on ? "켜짐" : "꺼짐";

    /// <summary>일꾼 칸의 고름을 일꾼 수로 바꾼 값 — Ok 가 적습니다.</summary>
    public int Threads { get; private set; }

    /// <summary>설정에 저장된 기본 형식·강도·일꾼·다시 누르지 않기를 칸에 앉힌다.
    /// 설정을 못 읽으면 창의 처음 값을 그대로 둔다.</summary>
    private void ApplyDefaults()
    {
        try
        {
            var settings = SettingsStore.Load();
            // Same order as Formats, but with long tar names and no sfx, so index i here selects
            // Formats[i]. Keep both tables aligned.
            string[] names = { "zip", "7z", "tar", "tar.gz", "tar.bz2", "tar.xz", "tar.zst", "gz", "bz2", "xz", "zst" };
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i], settings.DefaultFormat, StringComparison.OrdinalIgnoreCase))
                {
                    FormatBox.SelectedIndex = i;
                    break;
                }
            }
            // Level 3, for example, lands on normal (5), since only the ends map to weak or
            // strong.
            LevelBox.SelectedIndex = settings.DefaultLevel <= 0 ? 0 : settings.DefaultLevel >= 9 ? 2 : 1;
            // 0 means recommended and 1 means one thread. Any other value, including 4 or a
            // negative one, selects all CPUs.
            ThreadBox.SelectedIndex = settings.Threads == 0 ? 0 : settings.Threads == 1 ? 1 : 2;
            FastBox.IsChecked = settings.FastArchiving;
        }
        catch
        {
            // 설정을 못 읽으면 처음 값을 둡니다
        }
    }

    /// <summary>조각 하나의 크기(바이트). 0 이면 조각을 내지 않음 — 조각을 낼 수 없는
    /// 형식이거나 적은 크기를 알아볼 수 없을 때도 0 입니다.</summary>
    public long VolumeSize { get; private set; }

    /// <summary>형식 이름에 맞는 파일 꼬리 — 줄임 이름(tgz·tbz2·txz·tzst)은 tar 꼬리로,
    /// sfx 는 <c>.exe</c> 로, 나머지는 점 뒤에 이름 그대로.</summary>
    public static string ExtensionOf(string format) => format switch
    {
        "tgz" => ".tar.gz",
        "tbz2" => ".tar.bz2",
        "txz" => ".tar.xz",
        "tzst" => ".tar.zst",
        "sfx" => ".exe",
        _ => "." + format,
    };

    /// <summary>형식 칸을 바꾸면 칸들을 그 형식에 맞춘다.</summary>
    private void OnFormatChanged(object sender, SelectionChangedEventArgs e) => ApplyChoices();

    /// <summary>고른 형식에 맞지 않는 칸을 잠그고(못 닿는 칸을 누르게 두지 않음) 왜
    /// 잠겼는지 알림 글을 적는다. 암호를 걸 수 없는 형식이면 적어 둔 암호를 비운다.</summary>
    private void ApplyChoices()
    {
        var choices = CompressChoices.For(PickedFormat());
        LevelBox.IsEnabled = choices.LevelApplies;
        SetNote(LevelNote, choices.LevelNoteFor(PickedLevel()));
        ThreadBox.IsEnabled = choices.ThreadsApply;
        ThreadNote.Text = choices.ThreadsApply
            ? ThreadChoice.NoteOf(PickedThreadPreset())
            : choices.ThreadsNote;
        FastBox.IsEnabled = choices.FastApplies;
        SetNote(FastNote, choices.FastNote);
        PasswordBox.IsEnabled = choices.CanLock;
        PasswordNote.Text = choices.PasswordNote;
        // Clears a password typed under a lockable format, so switching away cannot carry it into
        // Ok.
        if (!choices.CanLock)
            PasswordBox.Password = string.Empty;
        SingleNote.Text = "이 형식은 파일을 하나만 담습니다. 여럿을 고르셨으면 만들지 않고 알려 드립니다.";
        SingleNote.Visibility = choices.SingleFileOnly ? Visibility.Visible : Visibility.Collapsed;
        RefreshVolumeNote();
    }

    /// <summary>알림 글을 적고, 빈 글이면 줄을 숨긴다.</summary>
    private static void SetNote(TextBlock block, string text)
    {
        block.Text = text;
        block.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private ThreadPreset PickedThreadPreset() => ThreadBox.SelectedIndex switch
    {
        1 => ThreadPreset.OneThread,
        2 => ThreadPreset.AllCpu,
        _ => ThreadPreset.Recommended,
    };

    /// <summary>조각 칸에서 고른 보기.</summary>
    private VolumePreset? PickedVolume() => VolumeBox.SelectedItem as VolumePreset;

    /// <summary>조각 보기를 바꾸면, 크기를 직접 적는 보기(Bytes &lt; 0)일 때만 글 칸을
    /// 보이고 알림줄을 새로 적는다.</summary>
    private void OnVolumeChanged(object sender, SelectionChangedEventArgs e)
    {
        // A negative Bytes marks the preset whose size is typed by hand.
        bool custom = PickedVolume() is { Bytes: < 0 };
        VolumeCustomBox.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        RefreshVolumeNote();
    }

    /// <summary>조각 알림줄 — 조각을 낼 수 없는 형식이면 칸을 잠그고 까닭을, 크기를
    /// 알아볼 수 없으면 적는 보기를, 고른 크기가 있으면 조각 하나의 크기를 적는다.</summary>
    private void RefreshVolumeNote()
    {
        var choices = CompressChoices.For(PickedFormat());
        bool canSplit = choices.CanSplit;
        VolumeBox.IsEnabled = canSplit;
        if (!canSplit)
        {
            VolumeCustomBox.Visibility = Visibility.Collapsed;
            VolumeNote.Text = choices.SplitNote;
            return;
        }
        long bytes = PickedVolumeBytes();
        if (bytes < 0)
        {
            VolumeNote.Text = "크기를 알아볼 수 없습니다. 보기: 20mb · 1.5g · 700k (1KB 보다 커야 합니다)";
            return;
        }
        if (bytes == 0)                    // 보기 없음 — 한 덩이대로, 알림줄을 비움
        {
            VolumeNote.Text = string.Empty;
            return;
        }
        VolumeNote.Text = "조각 하나에 " + VolumeChoice.Describe(bytes) + " 씩 담습니다. 풀 때는 첫 조각만 여시면 됩니다.";
    }

    private void OnThreadChanged(object sender, SelectionChangedEventArgs e)
    {
        var choices = CompressChoices.For(PickedFormat());
        ThreadNote.Text = choices.ThreadsApply
            ? ThreadChoice.NoteOf(PickedThreadPreset())
            : choices.ThreadsNote;
    }

    /// <summary>FormatBox 의 고른 자리를 Formats 표의 이름으로 — 표 밖이면 zip.</summary>
    private string PickedFormat()
    {
        int i = FormatBox.SelectedIndex;
        // SelectedIndex is -1 when nothing is picked; that and any out-of-range index fall back to
        // zip.
        return i >= 0 && i < Formats.Length ? Formats[i] : "zip";
    }

    private int PickedLevel()      // 약한=0 · 보통=5 · 강한=9
        => LevelBox.SelectedIndex == 0 ? 0 : LevelBox.SelectedIndex == 2 ? 9 : 5;

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Format = PickedFormat();
        Level = PickedLevel();
        FastArchiving = FastBox.IsChecked == true;
        Threads = ThreadChoice.ToThreadCount(PickedThreadPreset());
        // 조각은 낼 수 있는 형식에서 크기를 알아볼 수 있을 때만 — 그 밖에는 0(조각 없음)
        long volume = PickedVolumeBytes();
        // volume > 0 drops both 0 (no split) and -1 (unreadable). CanSplit is checked again
        // because the note may be stale.
        VolumeSize = volume > 0 && CompressChoices.For(Format).CanSplit ? volume : 0;
        string pw = PasswordBox.Password ?? string.Empty;
        // An empty box becomes null, meaning no password.
        Password = pw.Length > 0 ? pw : null;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>고른 조각 크기(바이트) — 보기 없음이면 0, 직접 적은 크기를 알아볼 수
    /// 없으면 -1.</summary>
    private long PickedVolumeBytes()
    {
        var v = PickedVolume();
        if (v is null || v.Bytes == 0) return 0;
        // -1 is the unreadable marker that RefreshVolumeNote shows as the example note.
        return v.Bytes > 0 ? v.Bytes : (VolumeChoice.TryParseSize(VolumeCustomBox.Text, out long b) ? b : -1);
    }

    public string? Password { get; private set; }

    /// <summary>
    /// Order must match FormatBox's items; PickedFormat and SelfTestState index this table
    /// directly.
    /// </summary>
    private static readonly string[] Formats = { "zip", "7z", "tar", "tgz", "tbz2", "txz", "tzst", "gz", "bz2", "xz", "zst", "sfx" };
}

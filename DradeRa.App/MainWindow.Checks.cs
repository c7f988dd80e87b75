using System.Globalization;
using System.Windows;
using DradeRa.Core.Config;
using DradeRa.Core.Media.Encode;
using DradeRa.Ui;

namespace DradeRa.App;

// 자기검사 손잡이 — App 의 --add: · --mv: · --rm · --repair: · --media-* 가 부릅니다.
// 단추를 누른 것과 같은 길로 보내고, 일이 끝나면 알림줄의 글을 돌려줍니다.
public partial class MainWindow
{
    /// <summary>연 압축파일에 이 파일들을 더합니다.</summary>
    public string SelfTestArchiveAdd(string[] paths)
    {
        DoArchiveAdd(paths);
        return SelfTestWait();
    }

    /// <summary>고른 항목의 이름을 이 이름으로 바꿉니다.</summary>
    public string SelfTestArchiveRename(string newName)
    {
        DoArchiveRename(newName);
        return SelfTestWait();
    }

    /// <summary>고른 항목을 압축파일에서 지웁니다(묻는 말에는 시험이 정해 둔 답).</summary>
    public string SelfTestArchiveRemove()
    {
        DoArchiveRemove();
        return SelfTestWait();
    }

    /// <summary>열지 못한(또는 연) 압축파일에서 읽히는 것을 이 자리의 새 ZIP 으로 건집니다.</summary>
    public string SelfTestRepair(string outPath)
    {
        _selfTestSavePath = outPath;
        try { DoRepairArchive(); }
        finally { _selfTestSavePath = string.Empty; }
        return SelfTestWait();
    }

    /// <summary>ffmpeg 진행 줄 하나가 알림줄에 어떤 글로 나가는지, 곧바로 다시 오는 알림은 거르는지.</summary>
    public string SelfTestMediaProgress()
    {
        const string line = "frame=  720 fps= 48 q=28.0 size=    2048kB time=00:00:30.00 bitrate= 559.2kbits/s speed=2.0x";
        if (!FfmpegProgress.TryParse(line, out EncodeTick tick)) return "진행 줄을 못 읽었습니다";
        bool first = MediaTickDue();
        string said = "바꾸는 중 " + FfmpegProgress.Label(tick, 120) + RemainingText(FfmpegProgress.RemainingSeconds(tick, 120));
        NoteMediaTick(said);
        bool again = MediaTickDue();
        return said + " · 첫 알림 " + YesNo(first) + " · 곧바로 다시 " + YesNo(again) + " · 적어 둔 글 «" + _mediaTickSample + "»";
    }

    /// <summary>영상·오디오를 놓았을 때 작업 칸이 어떻게 서는지(';' 로 여러 파일).</summary>
    public string SelfTestMediaShell(string paths)
    {
        AcceptPaths(paths.Split(';', StringSplitOptions.RemoveEmptyEntries));
        if (!IsMediaView) return "영상 무대 아님 · " + StatusText.Text;
        return "방식 " + MediaModes.Key(_mediaMode)
            + " · 방식띠 " + Shown(MediaModeStrip) + " · 프리셋칸 " + Shown(MediaSidePanel) + " · 작업칸 " + Shown(MediaStage)
            + " · 줄 " + _rows.Count.ToString(CultureInfo.InvariantCulture)
            + " · 프리셋 " + (_mediaPresetShown.Length > 0 ? _mediaPresetShown : "(없음)")
            + " · 시작 «" + MediaStartButton.Content + "» · " + MediaSummary.Text;

        static string Shown(UIElement e) => e.Visibility == Visibility.Visible ? "보임" : "숨김";
    }

    /// <summary>놓인 영상마다 길이를 읽었는지 — 다 읽기 전에는 "읽는 중" 으로 시작합니다.</summary>
    public string SelfTestMediaProbed()
    {
        var files = CurrentMediaFiles();
        if (files.Count == 0) return "영상 없음";
        var parts = new List<string>();
        int waiting = 0;
        foreach (string path in files)
        {
            string length = MediaDurationText(path);
            if (length == "…") waiting++;
            parts.Add(Path.GetFileName(path) + " " + length);
        }
        return (waiting > 0 ? "읽는 중 " + waiting.ToString(CultureInfo.InvariantCulture) + "개 · " : string.Empty) + string.Join(" · ", parts);
    }

    /// <summary>스트림 칸에서 그 값을 고르고, 무엇을 담기로 했는지 돌려줍니다.</summary>
    public string SelfTestMediaStreams(string value)
    {
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wanted)) return "번호가 아닙니다: " + value;
        var offered = new List<string>();
        foreach (object item in MediaStreamBox.Items)
        {
            if (item is not SettingPick<int> pick) continue;
            offered.Add(pick.Value.ToString(CultureInfo.InvariantCulture) + "=" + pick.Label);
            if (pick.Value != wanted) continue;
            MediaStreamBox.SelectedItem = item;
            return "고름 " + pick.Label + " · 담을 것 " + _mediaStreamChoice.Kind + "/" + _mediaStreamChoice.Index.ToString(CultureInfo.InvariantCulture)
                + " · " + MediaSummary.Text;
        }
        return "그런 칸이 없습니다: " + value + " (있는 것: " + (offered.Count == 0 ? "없음" : string.Join(", ", offered)) + ")";
    }

    /// <summary>「인코딩 완료 후」 를 고른 것과 같은 길로 정하고, 담긴 값과 칸에 보이는 것을 돌려줍니다.</summary>
    public string SelfTestMediaAfter(string value)
    {
        if (!Enum.TryParse(value, true, out AfterDoneKind kind)) return "모르는 값입니다: " + value;
        SaveMediaAfter(kind);
        ShowMediaAfter(kind);
        string saved = SettingsStore.Load().MediaAfterDone;
        return "고름 " + AfterDonePlan.Label(kind) + " · 담음 " + (saved.Length > 0 ? saved : "(없음)")
            + " · 칸 " + (MediaAfterBox.SelectedItem?.ToString() ?? "(없음)");
    }
}

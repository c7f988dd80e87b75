using DradeRa.Core.Ops;

namespace DradeRa.Core.Config;

/// <summary>
/// 창과 일감이 기억해 두는 고름 — settings.json 한 파일에 통째로 담습니다.
/// 파일에 없는 칸은 여기 적힌 처음 값으로 읽힙니다.
/// </summary>
public sealed class AppSettings
{
    /// <summary>빛깔 — "dark" · "light", 그 밖은 윈도 설정을 따릅니다.</summary>
    public string Theme { get; set; } = "system";

    /// <summary>첫 실행 도움말을 다시 띄우지 않기로 했는지.</summary>
    public bool HelpSeen { get; set; }

    /// <summary>새 판이 나왔는지 알아서 보러 갈지.</summary>
    public bool CheckUpdates { get; set; } = true;

    /// <summary>새 판을 알아서 받아 두었다가 닫을 때 깔지.</summary>
    public bool AutoInstallUpdates { get; set; }

    /// <summary>「이 판은 넘기기」로 고른 판. 비면 넘기는 판이 없습니다.</summary>
    public string SkipVersion { get; set; } = string.Empty;

    /// <summary>압축파일 이름을 읽을 글자표 번호. 0 이면 알아서 가립니다.</summary>
    public int ForcedCodePage { get; set; }

    /// <summary>풀 자리에 같은 이름의 파일이 이미 있을 때.</summary>
    public ExtractOverwrite Overwrite { get; set; } = ExtractOverwrite.KeepBoth;

    /// <summary>압축 창이 처음 고르는 형식.</summary>
    public string DefaultFormat { get; set; } = "zip";

    /// <summary>압축 세기 — 0 약하게 · 5 보통 · 9 강하게.</summary>
    public int DefaultLevel { get; set; } = 5;

    /// <summary>압축 일꾼 수 — 0 권장 · 1 하나 · 그 위는 코어 전부.</summary>
    public int Threads { get; set; }

    /// <summary>이미 눌린 파일(그림·영상 따위)은 다시 누르지 않고 담기만 할지.</summary>
    public bool FastArchiving { get; set; } = true;

    /// <summary>자주 푸는 곳(폴더 경로).</summary>
    public List<string> Favorites { get; set; } = new();

    /// <summary>최근에 연 파일과 폴더, 새것이 앞.</summary>
    public List<RecentEntry> Recent { get; set; } = new();

    /// <summary>폴더 나무 칸의 폭.</summary>
    public int FolderTreeWidth { get; set; } = 220;

    /// <summary>지난번 창 자리의 왼쪽.</summary>
    public double WindowLeft { get; set; }

    /// <summary>지난번 창 자리의 위쪽.</summary>
    public double WindowTop { get; set; }

    /// <summary>지난번 창의 폭. 0 이면 남긴 자리가 없습니다.</summary>
    public double WindowWidth { get; set; }

    /// <summary>지난번 창의 높이.</summary>
    public double WindowHeight { get; set; }

    /// <summary>지난번에 창을 최대화해 두었는지.</summary>
    public bool WindowMaximized { get; set; }

    /// <summary>이름 한꺼번에 바꾸기 창의 「찾을 글」.</summary>
    public string RenameFind { get; set; } = string.Empty;

    /// <summary>이름 한꺼번에 바꾸기 창의 「바꿀 글」.</summary>
    public string RenameReplace { get; set; } = string.Empty;

    /// <summary>영상 작업 모드의 열쇠 — same · perfile · join.</summary>
    public string MediaMode { get; set; } = "same";

    /// <summary>영상·오디오 결과를 둘 폴더. 비면 원본 옆.</summary>
    public string MediaOutFolder { get; set; } = string.Empty;

    /// <summary>결과를 원본 옆에 둘지.</summary>
    public bool MediaNextToSource { get; set; } = true;

    /// <summary>인코딩이 끝난 뒤 할 일(AfterDoneKind 의 이름).</summary>
    public string MediaAfterDone { get; set; } = string.Empty;

    /// <summary>끝난 뒤 울릴 소리 파일. 비면 기본 소리.</summary>
    public string MediaBellPath { get; set; } = string.Empty;

    /// <summary>인코딩하는 동안 화면·절전(KeepAwakeKind 의 이름).</summary>
    public string MediaKeepAwake { get; set; } = string.Empty;

    /// <summary>인코딩 프로세스 우선순위.</summary>
    public string MediaPriority { get; set; } = string.Empty;

    /// <summary>같은 이름의 결과 파일이 있을 때.</summary>
    public string MediaExisting { get; set; } = string.Empty;

    /// <summary>디코더 고름.</summary>
    public string MediaDecoder { get; set; } = string.Empty;

    /// <summary>인코딩 일꾼 수 고름.</summary>
    public string MediaThreads { get; set; } = string.Empty;

    /// <summary>쓸 ffmpeg 의 자리. 비면 럭스집 곁과 PATH 에서 찾습니다.</summary>
    public string FfmpegPath { get; set; } = string.Empty;
}

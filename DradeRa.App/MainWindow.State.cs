using System.Threading;
using System.Windows;
using System.Windows.Threading;
using DradeRa.Core.Io;
using DradeRa.Core.Media.Encode;
using DradeRa.Core.Ops;
using DradeRa.Core.Shell;
using DradeRa.Core.Update;
using DradeRa.Ui;

namespace DradeRa.App;

// 창이 들고 있는 값 — 여러 조각이 함께 쓰는 상태와 정해 둔 이름들.
public partial class MainWindow : Window
{
    /// <summary>그림 일꾼 — 명령줄 쪽(ImageCommands)과 같은 이름.</summary>
    private const string ImageWorkerFileName = "dradera-worker-image.exe";

    /// <summary>PDF 일꾼 — 명령줄 쪽과 같은 이름.</summary>
    private const string PdfWorkerFileName = "dradera-worker-pdf.exe";

    /// <summary>아무것도 열지 않았을 때 제목 아래에 나가는 한 줄.</summary>
    private const string IdleTagline = "압축 · PDF · 문서 · 영상을 한곳에서 — 파일이나 폴더를 끌어다 놓으세요";

    /// <summary>「압축파일 열기」 대화상자의 거름 — 탐색기에 거는 확장자와 같습니다.</summary>
    private static readonly string ArchiveDialogFilter =
        "압축파일|" + string.Join(";", ShellRegistration.Extensions.Select(e => "*" + e)) + "|모든 파일|*.*";

    /// <summary>새 판 안내 페이지 — 새 판을 받아 오는 곳.</summary>
    private const string UpdatePageUrl = UpdateDownloader.AllowedPrefix;

    /// <summary>폴더 나무 칸이 줄어들 수 있는 가장 좁은 폭(담아 두는 폭도 이 아래로 내려가지 않습니다).</summary>
    private const double TreeMinWidth = 140;

    /// <summary>스트림 칸의 「전부 담기」 값 — 인코딩 설정 창의 것과 같은 값.</summary>
    private const int StreamAll = 99;

    // 일감과 닫기
    private bool _busy;
    private CancellationTokenSource? _cancel;
    private int _jobSeq;
    private bool _jobByBytes;
    private int _progressTicks;
    private LaneRun? _laneRun;
    private DispatcherTimer? _laneRetryTimer;
    private int _crashCount;
    private int _yieldCount;
    private int _yieldLate;
    private long _yieldLastMs;
    private bool _closeWhenIdle;
    private bool _closeCleanupRan;
    private bool _closeAlreadyAnswered;
    private bool _stoppedWorkToClose;
    private bool _forceClose;
    private bool _inClosing;
    private DispatcherTimer? _closeWaitTimer;
    private bool _startupBatchWatched;
    private bool _startupBatchChecking;
    private DuplicateResult? _lastDuplicates;
    private TestOutcome? _lastTest;

    // 연 압축파일과 암호
    private string? _archivePassword;
    private bool _archiveHasEncrypted;
    private string? _folderFilter;
    private string? _sameFormatAction;
    private int _passwordAsked;
    private bool _savedPasswordWorked;
    private bool _rememberNextAnswer;
    private string? _jobPasswordUsed;
    private int _jobPasswordVerdict;

    // 열어서 고치기
    private EditSession? _edit;
    private DispatcherTimer? _editWatch;
    private bool _editNoShell;
    private bool _editCleanupHooked;

    // 미리 보기
    private DispatcherTimer? _previewDelay;
    private CancellationTokenSource? _previewStop;
    private string? _previewJobFor;
    private bool _previewNow;
    private int _previewSeq;

    // PDF 작업 칸
    private bool _pdfWired;
    private bool _pdfSwitching;
    private static bool _koreanFontLooked;
    private static string _koreanFontPath = string.Empty;

    // 영상 작업 칸
    private MediaWorkMode _mediaMode = MediaWorkMode.Same;
    private bool _mediaModeLoaded;
    private bool _mediaWired;
    private bool _mediaLoading;
    private bool _mediaStreamLoading;
    private bool _presetTreeLoading;
    private (VideoStreamKind Kind, int Index) _mediaStreamChoice;

    // 창 틀, 명령띠, 새 판
    private CaptionHooks? _caption;
    private bool _maxHover;
    private bool _maxPressed;
    private bool _barCompact;
    private UpdateWatcher? _updateWatch;
    private UpdateManifest? _newManifest;
    private bool _updateShown;
    private bool _autoDownloading;

    // 자기검사가 대화상자 대신 주는 답과 잰 값
    private Func<string, string?>? _passwordOverride;
    private Func<string, bool>? _confirmOverride;
    private int _confirmAsked;
    private (double, double)? _trimOverride;
    private (string?, string?)? _metaOverride;
    private Func<IReadOnlyList<string>, RenamePlan?>? _renamePlanOverride;
    private bool _pdfCompareCancelForTest;
    private int _laySeen;
    private int _layUnmeasured;
}

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 인코딩이 끝난 뒤 할 일 — 알릴지, 창을 닫을지, 절전으로 넘어갈지, PC 를 끌지, 아니면 그냥 둘지.
///
/// 실행은 여기서 하지 않는다. 여기는 「무엇을 할지」를 정하는 계획만 만들고, 실제로 명령을
/// 내리는 것은 쉘이 한다. 그래서 명령을 지금 만들어 내고 눈으로 확인할 수 있다.
/// </summary>
public enum AfterDoneKind
{
    Nothing,

    Bell,

    ExitApp,

    Sleep,

    Shutdown,

    /// <summary>창에서 쓰던 이름 — 아무것도 안 함.</summary>
    None = Nothing,

    /// <summary>창에서 쓰던 이름 — 럭스집을 열어 둔 채 아무것도 안 함.</summary>
    KeepOpen = Nothing,

    /// <summary>창에서 쓰던 이름 — 프로그램(절전)을 돌리는 일. 한 번 쓰면 아무것도 안 함으로 돌아갑니다.</summary>
    Program = Sleep,

    /// <summary>창에서 쓰던 이름 — 프로그램(PC 끄기)을 돌리는 일. 한 번 쓰면 아무것도 안 함으로 돌아갑니다.</summary>
    ProgramThenBell = Shutdown,
}

/// <summary>
/// 인코딩이 도는 동안 PC 가 잠들지 않게 막는 일.
/// </summary>
public enum KeepAwakeKind
{
    PreventSleep,
    PreventSleepAndDisplayOff,
    Off,

    /// <summary>창에서 쓰던 이름 — 일하는 동안만 절전을 막습니다.</summary>
    BusyOnly = PreventSleep,
}

/// <summary>
/// 끝난 뒤에 할 일의 계획 한 가지. 쉘이 이것을 보고 실제로 실행한다.
/// </summary>
public sealed class AfterDoneStep
{
    /// <summary>럭스집을 닫는가.</summary>
    public bool CloseApp { get; set; }

    /// <summary>알림소리를 내는가.</summary>
    public bool PlayBell { get; set; }

    /// <summary>실행 전에 기다리는 초. 0 이면 바로.</summary>
    public int CountdownSeconds { get; set; }

    /// <summary>실행할 프로그램. 비면 실행할 것이 없다.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>실행할 프로그램의 인수.</summary>
    public List<string> Arguments { get; set; } = new List<string>();

    /// <summary>알림소리 파일의 주소. 비면 기본 소리.</summary>
    public string BellPath { get; set; } = string.Empty;

    /// <summary>화면에 보여 줄 글.</summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// 끝난 뒤에 할 일의 계획을 만들고, 화면 글과 잠들기 막기 값을 내준다.
/// 되돌리기 어려운 일(창 닫기·절전·PC 끄기)은 전부 성공했을 때만 계획한다.
/// </summary>
public static class AfterDonePlan
{
    /// <summary>절전과 종료 앞에 두는 초. 그 사이에 되돌릴 수 있다.</summary>
    public const int DangerCountdown = 60;

    /// <summary>
    /// 계획을 만든다. 알림소리·창 닫기·절전·PC 끄기는 명령 줄을 지어 낸다. 아무것도 안 함은
    /// 실행할 것이 없다. 취소되었으면 아무것도 하지 않는다.
    /// </summary>
    /// <param name="allOk">전부 성공했는가. 종료·절전처럼 되돌리기 어려운 것을 부를 때 쓴다.</param>
    /// <param name="bellPath">알림소리 파일의 주소. 비면 기본 소리가 난다.</param>
    public static AfterDoneStep Build(AfterDoneKind kind, string bellPath, bool allOk, bool cancelled)
    {
        if (cancelled)
        {
            return new AfterDoneStep
            {
                FileName = string.Empty,
                Arguments = new List<string>(),
                CloseApp = false,
                PlayBell = false,
                BellPath = string.Empty,
                CountdownSeconds = 0,
                Message = string.Empty,
            };
        }

        switch (kind)
        {
            case AfterDoneKind.Nothing:
                return new AfterDoneStep
                {
                    FileName = string.Empty,
                    Arguments = new List<string>(),
                    CloseApp = false,
                    PlayBell = false,
                    BellPath = string.Empty,
                    CountdownSeconds = 0,
                    Message = string.Empty,
                };
            case AfterDoneKind.Bell:
                return new AfterDoneStep
                {
                    FileName = string.Empty,
                    Arguments = new List<string>(),
                    CloseApp = false,
                    PlayBell = true,
                    BellPath = bellPath ?? string.Empty,
                    CountdownSeconds = 0,
                    Message = "끝났습니다",
                };
            case AfterDoneKind.ExitApp:
                if (!allOk)
                {
                    // 실패한 채 창을 닫으면 무엇이 빠졌는지 확인할 길이 없다.
                    return new AfterDoneStep
                    {
                        FileName = string.Empty,
                        Arguments = new List<string>(),
                        CloseApp = false,
                        PlayBell = false,
                        BellPath = string.Empty,
                        CountdownSeconds = 0,
                        Message = "실패한 것이 있어 럭스집을 닫지 않았습니다",
                    };
                }
                return new AfterDoneStep
                {
                    FileName = string.Empty,
                    Arguments = new List<string>(),
                    CloseApp = true,
                    PlayBell = false,
                    BellPath = string.Empty,
                    CountdownSeconds = 0,
                    Message = "끝나서 럭스집을 닫습니다",
                };
            case AfterDoneKind.Sleep:
                if (!allOk)
                {
                    return new AfterDoneStep
                    {
                        FileName = string.Empty,
                        Arguments = new List<string>(),
                        CloseApp = false,
                        PlayBell = false,
                        BellPath = string.Empty,
                        CountdownSeconds = 0,
                        Message = "실패한 것이 있어 절전하지 않았습니다",
                    };
                }
                return new AfterDoneStep
                {
                    FileName = "rundll32.exe",
                    Arguments = new List<string> { "powrprof.dll,SetSuspendState", "0,1,0" },
                    CloseApp = false,
                    PlayBell = false,
                    BellPath = string.Empty,
                    CountdownSeconds = DangerCountdown,
                    Message = $"끝나서 {DangerCountdown}초 뒤 절전합니다",
                };
            case AfterDoneKind.Shutdown:
                if (!allOk)
                {
                    return new AfterDoneStep
                    {
                        FileName = string.Empty,
                        Arguments = new List<string>(),
                        CloseApp = false,
                        PlayBell = false,
                        BellPath = string.Empty,
                        CountdownSeconds = 0,
                        Message = "실패한 것이 있어 PC 를 끄지 않았습니다",
                    };
                }
                return new AfterDoneStep
                {
                    FileName = "shutdown.exe",
                    Arguments = new List<string> { "/s", "/t", "0" },
                    CloseApp = false,
                    PlayBell = false,
                    BellPath = string.Empty,
                    CountdownSeconds = DangerCountdown,
                    Message = $"끝나서 {DangerCountdown}초 뒤 PC 를 끕니다",
                };
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    /// <summary>화면에 보여 줄 글.</summary>
    public static string Label(AfterDoneKind kind)
    {
        switch (kind)
        {
            case AfterDoneKind.Nothing:
                return "아무것도 안 함";
            case AfterDoneKind.Bell:
                return "소리로 알리기";
            case AfterDoneKind.ExitApp:
                return "럭스집 닫기";
            case AfterDoneKind.Sleep:
                return "PC 절전";
            case AfterDoneKind.Shutdown:
                return "PC 끄기";
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    /// <summary>화면에 보여 줄 글.</summary>
    public static string Label(KeepAwakeKind kind)
    {
        switch (kind)
        {
            case KeepAwakeKind.PreventSleep:
                return "절전 막기";
            case KeepAwakeKind.PreventSleepAndDisplayOff:
                return "절전과 화면 꺼짐 막기";
            case KeepAwakeKind.Off:
                return "막지 않기";
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }

    /// <summary>
    /// 윈도우의 실행 상태 값(SetThreadExecutionState 에 넘긴다).
    ///
    /// 0x80000000(ES_CONTINUOUS)을 늘 붙여 상태가 다음 호출까지 이어지게 한다. 막지 않기는
    /// 그것만 넘겨 앞서 건 막음을 푼다.
    /// </summary>
    public static uint ExecutionState(KeepAwakeKind kind)
    {
        switch (kind)
        {
            case KeepAwakeKind.PreventSleep:
                return 0x80000001;
            case KeepAwakeKind.PreventSleepAndDisplayOff:
                return 0x80000003;
            case KeepAwakeKind.Off:
                return 0x80000000;
            default:
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }
}

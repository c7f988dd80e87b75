using System.Globalization;

namespace DradeRa.Ui;

/// <summary>창을 닫으려 할 때 — 곧바로 닫을지, 도는 일과 기다리는 일이 있어 여쭐지.</summary>
public static class ClosePlan
{
    /// <summary>도는 일도 기다리는 일도 없으면 곧바로 닫고, 있으면 여쭙니다.</summary>
    public static CloseStep Decide(bool running, int queued) =>
        running || queued > 0 ? CloseStep.Ask : CloseStep.CloseNow;

    /// <summary>닫기 전에 여쭐 말 — 멈추게 될 일을 셉니다.</summary>
    public static string QuestionFor(bool running, int queued)
    {
        string waiting = queued.ToString(CultureInfo.InvariantCulture);
        string what = running && queued > 0 ? "도는 일이 있고, 기다리는 일도 " + waiting + "개 있습니다."
            : running ? "아직 도는 일이 있습니다."
            : "기다리는 일이 " + waiting + "개 있습니다.";
        return what + "\n멈추고 닫을까요? 멈춘 일은 끝내지 못한 채로 남습니다.";
    }

    /// <summary>받아 둔 새 판을 닫으면서 깔아도 되는지 — 일을 멈추고 닫았거나 아직 도는 일이 있으면 다음으로 미룹니다.</summary>
    public static bool MayInstallOnClose(bool workStoppedOrRunning) => !workStoppedOrRunning;
}

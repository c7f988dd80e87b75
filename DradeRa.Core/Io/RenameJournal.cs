using System.Text.Json;

namespace DradeRa.Core.Io;

/// <summary>
/// 마지막 이름 바꾸기의 되돌리기 기록 — 묶음(RenameBatch)을 글로 적고 읽고, 되돌릴 계획을 세운다.
/// </summary>
public static class RenameJournal
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>기록을 두는 곳: 설정 파일과 같은 폴더(DRADERA_SETTINGS 가 없으면 로컬 앱 데이터 아래 DradeRa 폴더).</summary>
    public static string DefaultPath() =>
        Path.Combine(Path.GetDirectoryName(Config.SettingsStore.Path)!, "rename-undo.json");

    public static string ToText(RenameBatch batch) => JsonSerializer.Serialize(batch, Indented);

    /// <summary>적어 둔 글을 묶음으로 — 읽을 수 없는 글이면 null.</summary>
    public static RenameBatch? FromText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonSerializer.Deserialize<RenameBatch>(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// 바꾼 차례의 거꾸로 되돌린다. 바꾼 파일이 없어졌거나 옛 이름의 파일이 그새 생겼으면 그 걸음은 건너뛴다 —
    /// 되돌리면서 파일을 덮어쓰지 않는다.
    /// </summary>
    public static UndoPlan PlanUndo(RenameBatch batch, Func<string, bool> exists)
    {
        var plan = new UndoPlan();
        for (int i = batch.Items.Count - 1; i >= 0; i--)
        {
            var record = batch.Items[i];
            var step = new RenamePlanItem { From = record.To, To = record.From };
            if (!exists(record.To))
                step.Problem = "바꾼 파일이 없습니다: " + Path.GetFileName(record.To);
            else if (!string.Equals(record.From, record.To, StringComparison.OrdinalIgnoreCase) && exists(record.From))
                step.Problem = "옛 이름의 파일이 그새 생겼습니다: " + Path.GetFileName(record.From);
            plan.Steps.Add(step);
            if (step.Problem == null) plan.OkCount++; else plan.ProblemCount++;
        }
        return plan;
    }
}

namespace DradeRa.Core.Update;

/// <summary>
/// 자동 확인이 건 새 판 알림을 알려줄지 정한다
///
/// 넘기기에는 "이 판은 넘기기"만 있다 — 그것은 그 판만 넘긴다
/// 시계가 거꾸로 간 일(뒷판 재포장 등)에도 알림은 그대로 살아 있어야 한다
/// 나타나는 판이 딱 하나일 뿐이다
/// </summary>
public static class UpdateGate
{
    /// <param name="available">알림표를 보았고 새 판이 나왔는가</param>
    /// <param name="newVersion">새 판(비어 있어도 알린다)</param>
    /// <param name="skipVersion">넘긴 판(비어 있으면 그대로 보여 준다)</param>
    public static bool ShouldNotify(bool available, string? newVersion, string? skipVersion)
    {
        // Without a newer version nothing is shown, whatever the skip setting.
        if (!available) return false;
        if (string.IsNullOrWhiteSpace(newVersion)) return true;
        if (string.IsNullOrWhiteSpace(skipVersion)) return true;
        // This is an exact ordinal match after trimming, so only the single skipped version is
        // hidden.
        return !string.Equals(newVersion.Trim(), skipVersion.Trim(), StringComparison.Ordinal);
    }
}

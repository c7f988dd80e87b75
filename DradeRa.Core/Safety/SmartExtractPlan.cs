namespace DradeRa.Core.Safety;

/// <summary>「여기서 풀기」를 어디에 풀지 고른 결과 — 풀 곳, 감쌀 폴더 이름, 그리 고른 까닭.</summary>
public sealed class SmartExtractPlan
{
    /// <summary>목록의 모양 — 「한 폴더」 · 「파일 하나」 · 「흩어짐」 · 「빈 것」.</summary>
    public string Layout { get; set; } = string.Empty;

    /// <summary>맨 위에 놓인 이름의 수.</summary>
    public int TopLevelCount { get; set; }

    /// <summary>새로 만들어 감쌀 폴더 이름. 그대로 풀면 빈 글.</summary>
    public string WrapFolderName { get; set; } = string.Empty;

    /// <summary>풀 곳(폴더 경로).</summary>
    public string TargetDirectory { get; set; } = string.Empty;

    /// <summary>그리 고른 까닭 — 알림줄에 그대로 나갑니다.</summary>
    public string Reason { get; set; } = string.Empty;
}

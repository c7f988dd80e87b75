namespace DradeRa.Ui;

/// <summary>
/// 바이트 수를 사람이 읽는 크기로 — 상태줄과 같은 규칙(B · KB · MB · GB, 소수 한 자리)입니다.
/// </summary>
public static class ByteFormat
{
    /// <summary>크기 글. 상태줄은 0 을 비우지만, 목록의 빈 파일은 "0 B" 로 적습니다.</summary>
    public static string Human(long bytes) => bytes <= 0 ? "0 B" : StatusLine.Bytes(bytes);
}

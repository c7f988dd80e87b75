namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 톤 매핑은 HDR 원본에만 건다 — 보통(SDR) 원본에 걸면 색이 틀어진다.
/// 원본을 못 읽어 HDR 인지 모르면 정한 대로 둔다.
/// </summary>
public static class ToneMapGate
{
    public static EncodeProfile Apply(EncodeProfile p, ConcatFacts probe, out string note)
    {
        note = string.Empty;
        if (p.ToneMap != ToneMapKind.None && probe.IsHdr == false)
        {
            p.ToneMap = ToneMapKind.None;
            note = "원본이 HDR 이 아니라 톤 매핑은 건너뛰었습니다";
        }
        return p;
    }
}

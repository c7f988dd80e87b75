namespace DradeRa.Core.Media.Encode;

/// <summary>자막을 넣는 방식. <c>Embed</c> 는 설정 창이 쓰는 이름이다.</summary>
public enum SubtitleMode
{
    None,
    Burn,
    Mux,
    CopyOriginal,
    Embed = Mux,
}

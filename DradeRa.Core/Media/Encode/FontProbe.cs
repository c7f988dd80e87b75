namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 이 PC 에 글자 모양이 깔려 있는지 묻는 자리. 앱이 제 글꼴 목록으로 채운다.
/// 채우지 않았으면 다 깔려 있다고 보고 자막을 건드리지 않는다.
/// </summary>
public static class FontProbe
{
    public static Func<string, bool> IsInstalled { get; set; } = _ => true;
}

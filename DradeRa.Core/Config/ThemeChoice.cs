namespace DradeRa.Core.Config;

/// <summary>설정의 빛깔 고름을 어두운 빛깔인지로 바꿉니다.</summary>
public static class ThemeChoice
{
    /// <summary>"dark" 면 어둡게, "light" 면 밝게, 그 밖(system 따위)은 윈도가 밝은 빛깔을 쓰지 않을 때 어둡게.</summary>
    public static bool IsDark(string? setting, bool systemUsesLight) => (setting ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "dark" => true,
        "light" => false,
        _ => !systemUsesLight,
    };
}

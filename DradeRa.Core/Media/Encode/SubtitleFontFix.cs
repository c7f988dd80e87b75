using System.Text;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 입힐 ASS 자막에 이 PC 에 없는 글자 모양이 있으면 대체 글자 모양으로 바꾼 사본을 임시 파일로 만들어 그것을 입힌다.
/// 원본 자막은 건드리지 않는다.
/// </summary>
public static class SubtitleFontFix
{
    /// <param name="tempFile">만든 임시 자막(쓴 뒤 지울 것). 만들지 않았으면 null.</param>
    /// <returns>바꾼 것의 안내. 바꾼 것이 없으면 빈 글.</returns>
    public static string Apply(EncodeProfile p, out string? tempFile)
    {
        tempFile = null;
        string path = p.SubtitlePath;
        string fallback = p.SubtitleStyle.FallbackFont;
        if (p.Subtitle != SubtitleMode.Burn || string.IsNullOrWhiteSpace(fallback) || !File.Exists(path)) return string.Empty;
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext != ".ass" && ext != ".ssa") return string.Empty;

        AssFontFallbackResult fixedText = AssFontFallback.Apply(File.ReadAllText(path), fallback, FontProbe.IsInstalled);
        if (fixedText.Replaced.Count == 0) return string.Empty;

        string temp = Path.Combine(Path.GetTempPath(), "dradera-subs-" + Guid.NewGuid().ToString("N") + ext);
        File.WriteAllText(temp, fixedText.Text, new UTF8Encoding(false));
        tempFile = temp;
        p.SubtitlePath = temp;
        return "자막의 없는 글꼴(" + string.Join(", ", fixedText.Replaced) + ")을 " + fallback + " 로 바꿨습니다";
    }
}

using System.Globalization;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 낼 파일의 이름 — 앞에 붙일 말 + 원본 이름 + 뒤에 붙일 말(+ 시각) + 확장자. 같은 이름이 있으면 설정대로
/// 번호를 붙이거나, 덮어쓰거나, 건너뛴다. 원본과 같은 자리는 덮어쓰기여도 번호를 붙인다.
/// </summary>
public static class OutputNaming
{
    /// <param name="outFolder">낼 폴더. 비면 원본 곁.</param>
    /// <param name="exists">그 이름의 파일이 있는가.</param>
    /// <returns>낼 경로. 건너뛰기로 두었고 이미 있으면 null.</returns>
    public static string? Build(EncodeProfile p, string input, string outFolder, DateTime now, Func<string, bool> exists)
    {
        string dir = outFolder.Length > 0 ? outFolder : Path.GetDirectoryName(input) ?? string.Empty;
        string stem = p.OutputPrefix + Path.GetFileNameWithoutExtension(input) + p.OutputSuffix
            + (p.OutputAddTime ? "_" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) : string.Empty);
        string ext = "." + ContainerArgs.OutputExtension(p);
        string path = Path.Combine(dir, stem + ext);
        bool same = string.Equals(Path.GetFullPath(path), Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase);
        if (!same && (!exists(path) || p.ExistingFile == ExistingFileKind.Overwrite)) return path;
        if (!same && p.ExistingFile == ExistingFileKind.Skip) return null;
        for (int n = 2; ; n++)
        {
            string next = Path.Combine(dir, stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")" + ext);
            if (!exists(next)) return next;
        }
    }
}

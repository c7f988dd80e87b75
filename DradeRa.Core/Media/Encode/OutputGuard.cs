namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 다 만들기 전의 결과는 다른 이름으로 적고, 끝나고 살펴본 다음에야 제 이름으로 옮긴다.
/// 도중에 멈추거나 깨져도 제 이름의 파일은 반쯤 쓴 것이 되지 않는다.
/// </summary>
public static class OutputGuard
{
    /// <summary>버리는 출력(두 번 보기의 첫 번째) — 윈도에서는 NUL, 그 밖에서는 /dev/null.</summary>
    public static readonly string NullDevice = OperatingSystem.IsWindows() ? "NUL" : "/dev/null";

    /// <summary>같은 폴더의 임시 이름. 확장자는 그대로 둔다 — ffmpeg 가 확장자로 담는 형식을 고른다.</summary>
    public static string TempFor(string final)
    {
        string dir = Path.GetDirectoryName(final) ?? string.Empty;
        return Path.Combine(dir, Path.GetFileNameWithoutExtension(final) + ".dradera-part" + Path.GetExtension(final));
    }

    /// <summary>지난번에 남은 임시 파일을 치운다. 못 지워도 그냥 넘어간다.</summary>
    public static void Drop(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* ffmpeg 의 -y 가 덮어쓴다 */ }
    }

    /// <summary>결과가 쓸 만한가. 괜찮으면 빈 글, 아니면 까닭.</summary>
    public static string Verify(string path)
    {
        // 버리는 출력과 이름 틀(frame_%04d.png)은 파일 하나가 아니다.
        if (path == NullDevice || path.IndexOf('%') >= 0) return string.Empty;
        if (!File.Exists(path)) return "결과 파일이 만들어지지 않았습니다";
        if (new FileInfo(path).Length == 0) return "빈 파일이 나왔습니다";
        return string.Empty;
    }

    /// <summary>임시 파일을 제 이름으로 옮긴다(있던 것은 덮어쓴다). 괜찮으면 빈 글, 아니면 까닭.</summary>
    public static string Commit(string temp, string final)
    {
        try
        {
            File.Move(temp, final, overwrite: true);
            return string.Empty;
        }
        catch (Exception ex)
        {
            return "결과를 제 이름으로 옮기지 못했습니다: " + ex.Message;
        }
    }
}

namespace DradeRa.Ui;

/// <summary>비어 있는 이름 고르기 — 디스크에 이미 있거나 이번에 이미 쓴 이름이면 「이름 (2)」 처럼 비켜 짓습니다.</summary>
public static class UniquePath
{
    /// <summary>
    /// <paramref name="path"/> 가 비어 있으면 그대로, 아니면 확장자 앞에 「 (2)」·「 (3)」… 을 붙인 첫 빈 이름.
    /// <paramref name="taken"/> 은 이번 일에서 이미 쓴 이름들(아직 디스크에 없어도 비켜 갑니다).
    /// </summary>
    public static string PickFree(string path, HashSet<string> taken)
    {
        if (IsFree(path, taken)) return path;
        string dir = Path.GetDirectoryName(path) ?? string.Empty;
        string stem = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            string next = Path.Combine(dir, stem + " (" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + ext);
            if (IsFree(next, taken)) return next;
        }
    }

    private static bool IsFree(string path, HashSet<string> taken) =>
        !taken.Contains(path) && !File.Exists(path) && !Directory.Exists(path);
}

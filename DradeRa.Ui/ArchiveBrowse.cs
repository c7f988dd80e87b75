using System.Globalization;

namespace DradeRa.Ui;

/// <summary>압축파일 목록을 둘러보는 일 — 위 폴더, 이름 찾기, 고른 것의 한 줄.</summary>
public static class ArchiveBrowse
{
    /// <summary>위 폴더의 경로. 맨 위 바로 아래이거나 이미 맨 위면 null(맨 위).</summary>
    public static string? Parent(string? folder)
    {
        string path = ArchiveTree.Normalize(folder);
        int slash = path.LastIndexOf('/');
        return slash < 0 ? null : path[..slash];
    }

    /// <summary>이름에 찾는 글이 드는지 — 대소문자를 가리지 않고, 한글은 자모가 풀린 꼴(NFD)도 같게 봅니다.</summary>
    public static bool NameContains(string name, string needle)
    {
        if (string.IsNullOrEmpty(needle)) return true;
        return (name ?? string.Empty).Normalize().Contains(needle.Normalize(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>고른 줄의 한 줄 — 수, 풀린 크기, 눌린 크기, 크기를 모르는 것.</summary>
    public static string SelectionSummary(int count, long originalBytes, long packedBytes, int unknown)
    {
        string line = "고른 것 " + count.ToString(CultureInfo.InvariantCulture) + "개 · " + ByteFormat.Human(originalBytes)
            + " (눌린 크기 " + ByteFormat.Human(packedBytes) + ")";
        return unknown > 0 ? line + " · 크기를 모르는 것 " + unknown.ToString(CultureInfo.InvariantCulture) + "개" : line;
    }
}

using System.Globalization;

namespace DradeRa.Core.Io;

/// <summary>
/// 조각 하나의 이름으로 그 묶음의 조각들을 차례대로 찾는다.
/// `이름.001`·`.002`… 꼴은 001부터, `이름.zip`은 `.z01`·`.z02`… 뒤에 `.zip`을 붙여 끝으로 삼는다.
/// 번호가 끊기는 곳에서 멈춘다.
/// </summary>
public static class SegmentFinder
{
    public static List<string> FindVolumes(string path)
    {
        var found = new List<string>();
        if (ArchiveBytes.LooksLikeVolumeName(path))
        {
            var stem = path.Substring(0, path.Length - 4);
            for (var i = 1; File.Exists(stem + "." + i.ToString("000", CultureInfo.InvariantCulture)); i++)
                found.Add(stem + "." + i.ToString("000", CultureInfo.InvariantCulture));
            return found;
        }
        for (var i = 1; File.Exists(Path.ChangeExtension(path, ".z" + i.ToString("00", CultureInfo.InvariantCulture))); i++)
            found.Add(Path.ChangeExtension(path, ".z" + i.ToString("00", CultureInfo.InvariantCulture)));
        if (File.Exists(path)) found.Add(path);
        return found;
    }
}

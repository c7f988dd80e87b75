using System.Globalization;
using DradeRa.Core.Formats.Zip;

namespace DradeRa.Core.Ops;

/// <summary>
/// 그림들을 만화책(CBZ — 그림만 든 ZIP)으로 묶는다. 그림은 다시 누르지 않고 그대로 담는다.
/// 차례는 준 차례(폴더는 자연 순서)이고, 만화 보기 프로그램은 이름의 글자 차례로 펴므로 둘이 어긋나거나
/// 이름이 겹치면 이름 앞에 차례 번호를 붙인다(원래 이름은 뒤에 남긴다).
/// </summary>
public static class ComicMaker
{
    private static readonly string[] Pictures = { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".avif", ".jxl" };

    public static ComicMakeResult Make(IReadOnlyList<string> sources, string output)
    {
        var result = new ComicMakeResult();
        var files = ListFiles(sources, IsPicture, result.Skipped);
        if (files.Count == 0) { result.Error = "만화책에 넣을 그림이 없습니다"; return result; }

        var names = files.Select(Path.GetFileName).ToList();
        var sorted = names.OrderBy(n => n, StringComparer.Ordinal).ToList();
        result.Renumbered = !names.SequenceEqual(sorted) || names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count;
        string digits = files.Count >= 1000 ? "D4" : "D3";
        var items = new List<ZipSourceItem>();
        for (int i = 0; i < files.Count; i++)
            items.Add(new ZipSourceItem
            {
                SourcePath = files[i],
                EntryName = result.Renumbered ? (i + 1).ToString(digits, CultureInfo.InvariantCulture) + "_" + names[i] : names[i]!,
                LastModified = File.GetLastWriteTime(files[i]),
            });
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(output));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var file = new FileStream(output, FileMode.Create, FileAccess.Write))
            {
                var report = ZipArchiveWriter.Create(file, items, new ZipWriterOptions { Level = 0, FastArchiving = true });
                if (report.FailedPaths.Count > 0) { result.Error = "그림을 담지 못했습니다: " + Path.GetFileName(report.FailedPaths[0]); return result; }
            }
            result.Bytes = new FileInfo(output).Length;
        }
        catch (Exception ex) { result.Error = "만화책을 쓰지 못했습니다: " + ex.Message; return result; }
        result.Ok = true;
        result.PageCount = files.Count;
        return result;
    }

    /// <summary>
    /// 준 차례대로 파일을 편다 — 폴더는 그 안의 파일을 이름의 자연 순서로.
    /// accept 가 받지 않는 파일과 없는 것은 이름만 skipped 에 적는다.
    /// </summary>
    internal static List<string> ListFiles(IReadOnlyList<string> sources, Func<string, bool> accept, List<string> skipped)
    {
        var files = new List<string>();
        foreach (var source in sources ?? Array.Empty<string>())
        {
            if (Directory.Exists(source))
            {
                foreach (var f in Directory.EnumerateFiles(source).OrderBy(f => Path.GetFileName(f), Comparer<string>.Create(NaturalOrder.Compare)))
                    if (accept(f)) files.Add(f);
                    else skipped.Add(Path.GetFileName(f));
            }
            else if (File.Exists(source) && accept(source)) files.Add(source);
            else skipped.Add(Path.GetFileName(source));
        }
        return files;
    }

    private static bool IsPicture(string path) => Pictures.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

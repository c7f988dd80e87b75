namespace DradeRa.Core.Ops;

/// <summary>
/// 만화책·그림 PDF 로 묶을 그림의 차례를 정한다. 입력은 준 차례대로, 폴더는 그 안(하위 폴더까지)의 그림을
/// 자연 순서(2 가 10 보다 앞)로 편다. 확장자가 맞지 않는 파일은 뺀다.
/// </summary>
public static class ComicPlanner
{
    public static ComicPlan Plan(List<string> inputs, string[] extensions)
    {
        var plan = new ComicPlan();
        var notes = new List<string>();
        foreach (var input in inputs ?? new List<string>())
        {
            if (Directory.Exists(input))
            {
                var found = Directory.EnumerateFiles(input, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                    .Where(f => IsPicture(f, extensions))
                    .OrderBy(f => Path.GetRelativePath(input, f).Replace('\\', '/'), Comparer<string>.Create(NaturalOrder.Compare))
                    .ToList();
                if (found.Count == 0) notes.Add("그림이 없는 폴더입니다: " + Path.GetFileName(Path.TrimEndingDirectorySeparator(input)));
                plan.Pages.AddRange(found);
            }
            else if (!File.Exists(input)) notes.Add("찾지 못했습니다: " + input);
            else if (!IsPicture(input, extensions)) notes.Add("그림이 아닙니다: " + Path.GetFileName(input));
            else plan.Pages.Add(input);
        }
        if (plan.Pages.Count == 0)
            plan.Error = notes.Count > 0 ? string.Join(" · ", notes) : "묶을 그림을 주세요";
        return plan;
    }

    private static bool IsPicture(string path, string[] extensions) =>
        extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

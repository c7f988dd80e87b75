using DradeRa.Core.Ops;

namespace DradeRa.Core.Safety;

/// <summary>
/// 「여기서 풀기」가 풀 곳을 고릅니다. 맨 위가 폴더 하나(또는 파일 하나)로 묶여 있으면 그대로 여기에 풀고,
/// 여러 개가 흩어져 있거나 그 이름이 이미 있으면 압축파일 이름의 새 폴더를 만들어 풉니다 — 풀어 놓은 것이
/// 곁의 파일들과 뒤섞이지 않게 합니다.
/// </summary>
public static class SmartExtract
{
    /// <summary>압축파일 안의 이름들을 보고 <paramref name="destination"/> 아래 어디에 풀지 고릅니다.</summary>
    public static SmartExtractPlan Decide(string archivePath, List<string> names, string destination)
    {
        var tops = new List<string>();
        bool topIsFolder = false;
        foreach (string raw in names)
        {
            string name = (raw ?? string.Empty).Replace('\\', '/').TrimStart('/');
            while (name.StartsWith("./", StringComparison.Ordinal)) name = name[2..];
            if (name.Length == 0 || name == ".") continue;
            int slash = name.IndexOf('/');
            string top = slash < 0 ? name : name[..slash];
            if (slash >= 0) topIsFolder = true;
            if (!tops.Exists(t => string.Equals(t, top, StringComparison.OrdinalIgnoreCase))) tops.Add(top);
        }

        var plan = new SmartExtractPlan { TopLevelCount = tops.Count, TargetDirectory = destination };
        if (tops.Count == 0)
        {
            plan.Layout = "빈 것";
            return plan;
        }
        if (tops.Count == 1)
        {
            plan.Layout = topIsFolder ? "한 폴더" : "파일 하나";
            string there = Path.Combine(destination, tops[0]);
            if (!File.Exists(there) && !Directory.Exists(there))
            {
                plan.Reason = topIsFolder
                    ? "「" + tops[0] + "」 폴더 하나로 묶여 있어 여기에 그대로 풉니다"
                    : "파일 하나라 여기에 그대로 풉니다";
                return plan;
            }
            Wrap(plan, archivePath, destination, "「" + tops[0] + "」이(가) 이미 있어 ");
            return plan;
        }
        plan.Layout = "흩어짐";
        Wrap(plan, archivePath, destination, "맨 위에 " + tops.Count + "개가 흩어져 있어 ");
        return plan;
    }

    /// <summary>압축파일 이름으로 지은 폴더 이름 — 겹 확장자(.tar.gz)와 조각 번호(.7z.001 · .part1.rar)를 뗍니다.</summary>
    public static string MakeFolderName(string archivePath)
    {
        string name = ArchiveConvert.BaseNameOf(archivePath).TrimEnd('.', ' ');
        return name.Length == 0 ? "압축파일" : name;
    }

    /// <summary>압축파일 이름의 새 폴더에 풀게 합니다. 그 이름이 이미 있으면 「이름 (2)」 처럼 비켜 짓습니다.</summary>
    private static void Wrap(SmartExtractPlan plan, string archivePath, string destination, string why)
    {
        string folder = MakeFolderName(archivePath);
        string name = folder;
        for (int n = 2; File.Exists(Path.Combine(destination, name)) || Directory.Exists(Path.Combine(destination, name)); n++)
            name = folder + " (" + n + ")";
        plan.WrapFolderName = name;
        plan.TargetDirectory = Path.Combine(destination, name);
        plan.Reason = why + "「" + name + "」 폴더를 만들어 풉니다";
    }
}

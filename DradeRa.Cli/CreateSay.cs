/*
 * Turns a CompressResult into console lines plus a CLI exit code. NotMadeLines covers inputs that
 * were not found, a build error, renamed duplicates and cancellation, while TailLines covers
 * notices, items that could not be packed and the final warning. NotMade, Notices and Tail are
 * thin wrappers that print those lines through Print and pass the code back.
 */
using System.Globalization;
using DradeRa.Core.Ops;

namespace DradeRa.Cli;

/// <summary>
/// 만들기가 여는 이름·겹침·끝 말 — 줄(문자열)과 마주 선다.
/// "줄로 세우는 길"과 Console 로 찍는 길을 가른다.
/// </summary>
public static class CreateSay
{
    /// <summary>못 만든 자리의 줄. 코드가 있으면 그것이 CLI 의 끝 코드다.</summary>
    public static List<string> NotMadeLines(CompressResult result, out int? code)
    {
        var lines = new List<string>();
        // The code stays null unless there is an error or a cancellation.
        code = null;
        for (int i = 0; i < result.NotFound.Count; i++)
        {
            lines.Add("찾을 수 없습니다: " + result.NotFound[i]);
        }
        if (result.Error is not null)
        {
            lines.Add("만들지 못했습니다: " + Program.Humanize(result.Error));
            // An error ends the list here, so duplicate and cancellation lines are never added
            // after it. NothingToPack gives code 2, and any other error gives 7.
            code = result.NothingToPack ? 2 : 7;
            return lines;
        }
        if (result.Adjusted.Count > 0)
        {
            lines.Add("⚠ 같은 이름이 겹쳐 " + Num(result.Adjusted.Count) + "개를 폴더 이름을 살려 담았습니다:");
            for (int i = 0; i < result.Adjusted.Count; i++)
            {
                lines.Add("  - " + result.Adjusted[i]);
            }
        }
        // Renamed duplicates are still listed above the cancellation line, which sets code 8.
        if (result.Cancelled)
        {
            lines.Add("그만뒀습니다. 만들다 만 것은 쓰지 마십시오.");
            code = 8;
        }
        return lines;
    }

    /// <summary>만든 뒤의 끝 말. 나간 이름 몫(noticesSaid)은 호출부가 이미 했다.</summary>
    public static List<string> TailLines(CompressResult result, bool noticesSaid, out int code)
    {
        var lines = new List<string>();
        if (!noticesSaid)
        {
            lines.AddRange(result.Notices);
        }
        // Failures win over missing inputs. With 2 failures and 1 missing input, the failure list
        // is written, the code is 1 and the missing-input warning is skipped.
        if (result.Failures.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("담지 못한 것 " + Num(result.Failures.Count) + "개:");
            for (int i = 0; i < result.Failures.Count; i++)
            {
                lines.Add("  - " + result.Failures[i].Name + ": " + Program.SourceReason(result.Failures[i].Reason));
            }
            code = 1;
            return lines;
        }
        if (result.NotFound.Count > 0)
        {
            lines.Add("⚠ " + Num(result.NotFound.Count) + "개는 찾지 못해 담지 않았습니다. 나머지만 담았습니다.");
            code = 1;
            return lines;
        }
        code = 0;
        return lines;
    }

    public static int? NotMade(CompressResult result)
    {
        int? code;
        Print(NotMadeLines(result, out code));
        return code;
    }

    public static void Notices(CompressResult result) => Print(result.Notices);

    public static int Tail(CompressResult result, bool noticesSaid)
    {
        int code;
        Print(TailLines(result, noticesSaid, out code));
        return code;
    }

    static void Print(List<string> lines)
    {
        for (int i = 0; i < lines.Count; i++)
        {
            Console.WriteLine(lines[i]);
        }
    }

    /// <summary>
    /// The invariant culture keeps counts as plain digits whatever the user's locale.
    /// </summary>
    static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}

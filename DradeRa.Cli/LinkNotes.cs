/*
 * Reports on the console which links an extraction wrote as copies of their targets instead of
 * real links; a null result or an empty LinkCopies list prints nothing.
 */
using System;
using System.Globalization;
using DradeRa.Core.Ops;

namespace DradeRa.Cli;

/// <summary>
/// 링크를 가리키는 것의 복사로 푼 때를 콘솔에 적는다.
/// </summary>
internal static class LinkNotes
{
    public static void PrintCopies(ExtractResult result)
    {
        if (result == null || result.LinkCopies.Count == 0)
        {
            return;
        }

        Console.WriteLine("링크 {0}개는 가리키는 것의 복사본으로 풀었습니다 (진짜 링크는 만들지 않습니다):",
            result.LinkCopies.Count.ToString(CultureInfo.InvariantCulture));
        // Only the first five copies are listed: with 8 copies, five lines print and the last line
        // reads "… 그 밖 3개".
        int show = result.LinkCopies.Count < 5 ? result.LinkCopies.Count : 5;
        for (int i = 0; i < show; i++)
        {
            ExtractLinkCopy c = result.LinkCopies[i];
            // Folder copies also show how many files they hold.
            if (c.IsFolder)
            {
                Console.WriteLine("  - {0} → {1} (폴더 · 파일 {2}개)", c.Name, c.PointsTo,
                    c.FileCount.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                Console.WriteLine("  - {0} → {1}", c.Name, c.PointsTo);
            }
        }

        if (result.LinkCopies.Count > show)
        {
            Console.WriteLine("  … 그 밖 {0}개", (result.LinkCopies.Count - show).ToString(CultureInfo.InvariantCulture));
        }
    }
}

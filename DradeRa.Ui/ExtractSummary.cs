using System.Globalization;
using System.IO;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Ops;
using DradeRa.Core.Safety;

namespace DradeRa.Ui;

/// <summary>
/// The one line that sums up an extraction: how many came out, what failed
/// and why, and what was kept, renamed or overwritten on the way.
/// </summary>
public static class ExtractSummary
{
    public const string HandedToSevenZipText =
        "2GB 가 넘어 이 기계의 7-Zip 이 대신 풀었습니다 (덮어쓴 수는 세지 않았습니다)";

    public const string HandedToBandizipText =
        "럭스집 읽개가 읽지 않는 꼴이라 이 기계의 반디집이 대신 풀었습니다 (덮어쓴 수는 세지 않았습니다)";

    public const string SplitFirstVolumeText = "조각으로 나뉘어 있어 첫 장을 열었습니다";

    /// <summary>Lead when nothing came out at all.</summary>
    public const string FailedHead = "풀지 못했습니다";

    /// <summary>The one line a complete finished extraction speaks ("풀었습니다: N개").</summary>
    public static string DoneText(int ok) => "풀었습니다: " + Num(ok) + "개";

    /// <summary>The cancelled lead ("멈췄습니다: N개까지 했습니다").</summary>
    public static string StoppedText(int ok) => "멈췄습니다: " + Num(ok) + "개까지 했습니다";

    /// <summary>"이미 있던 파일 N개를 덮었습니다".</summary>
    public static string ReplacedText(int count)
        => "이미 있던 파일 " + Num(count) + "개를 덮었습니다";

    /// <summary>"실패 N개" — the short failure lead used in the extraction summary line.</summary>
    public static string FailCountText(int count)
        => "실패 " + Num(count) + "개";

    /// <summary>The note that says which tool did the extraction instead — empty when none did.</summary>
    public static string HandedText(ExtractResult? result)
    {
        if (result is null) { return string.Empty; }
        if (result.HandedToSevenZip) { return HandedToSevenZipText; }
        if (!result.HandedToBandizip) { return string.Empty; }
        return HandedToBandizipText;
    }

    /// <summary>
    /// The line that is both spoken and painted on the status strip —
    /// produced HERE so the two cannot drift apart.
    /// </summary>
    public static string Render(ExtractResult? result, string archivePath)
    {
        if (result is null) { return FailedHead; }
        if (result.Cancelled) { return StoppedText(result.OkCount); }
        if (result.Error is not null)
        {
            return FailedHead + ": " + ErrorWithHint(result.Error, archivePath) + Tail(result.VolumeNote) + Tail(result.FormatNote);
        }

        // Failures about the archive itself are a different fix from failed
        // entries, so they are listed apart instead of folded into the count.
        var failed = new List<ExtractFailure>();
        var trouble = new List<string>();
        for (int i = 0; i < result.Failures.Count; i++)
        {
            if (result.Failures[i].AboutArchive) { trouble.Add(Labels.ErrorText(result.Failures[i].Reason)); }
            else { failed.Add(result.Failures[i]); }
        }
        int failCount = Math.Max(0, result.FailCount - trouble.Count);
        string text = DoneText(result.OkCount);
        if (failCount > 0)
        {
            // "풀지 못한 것", not "손상": not every failure is damage.
            text += " · " + FailCountText(failCount) + " — 풀지 못한 것"
                + FirstFailure(result, failed, failCount);
        }
        for (int i = 0; i < trouble.Count && i < 2; i++)
        {
            text += " · ⚠ 압축파일에 손상이 있습니다: " + trouble[i];
        }
        text += Tail(result.FormatNote);

        text += SkippedNote(result) + KeptBothNote(result) + HandedNote(result)
            + LinkNote(result) + FixedNameNote(result) + SameNameNote(result)
            + ReplacedNote(result);

        if (result.SplitFirstVolume.Length > 0)
        {
            text += " · " + SplitFirstVolumeText + "(" + Path.GetFileName(result.SplitFirstVolume) + ")";
        }
        text += Tail(result.VolumeNote);
        text += EncodingNote(result);
        return text + " · 위치: " + result.TargetDirectory;
    }

    /// <summary>Whether an extraction that was not cancelled failed outright or left entries out.</summary>
    public static bool HadTrouble(ExtractResult? result)
        => result is not null && !result.Cancelled && (result.Error is not null || result.FailCount > 0);

    private static string SkippedNote(ExtractResult result)
    {
        if (result.Skipped.Count == 0) { return string.Empty; }
        string first = result.Skipped[0];
        string savedAs = result.SkippedOver.Count > 0
            ? result.SkippedOver[0].SavedAs : string.Empty;
        if (savedAs.Length > 0 && !SameShownName(first, savedAs))
        { first += " — " + savedAs + " 파일이 이미 있습니다"; }

        return " · 건너뜀 " + Num(result.Skipped.Count)
            + "개(이미 있음 — 있던 파일은 그대로입니다: " + first + More(result.Skipped.Count) + ")";
    }

    private static string KeptBothNote(ExtractResult result)
    {
        if (result.KeptBoth.Count == 0) { return string.Empty; }
        ExtractRename first = result.KeptBoth[0];
        // A name fix inside this group says WHY — without it "water.txt →
        // water(1).txt" reads like two different files both called water.txt.
        string pair = first.Name + " → " + first.SavedAs
            + (first.NameFixed && first.Why.Length > 0 ? " · " + first.Why : string.Empty);
        return " · 새 이름으로 " + Num(result.KeptBoth.Count)
            + "개(이미 있던 파일은 두었습니다: " + pair + More(result.KeptBoth.Count) + ")";
    }

    /// <summary>The note naming the tool that did the extraction instead, as a tail.</summary>
    private static string HandedNote(ExtractResult result)
    { return Tail(HandedText(result)); }

    private static string LinkNote(ExtractResult result)
    {
        if (result.LinkCopies.Count == 0) { return string.Empty; }
        ExtractLinkCopy first = result.LinkCopies[0];
        return " · 링크 " + Num(result.LinkCopies.Count)
            + "개는 가리키는 것의 복사본으로 풀었습니다 (진짜 링크는 만들지 않습니다: "
            + first.Name + " → " + first.PointsTo + More(result.LinkCopies.Count) + ")";
    }

    private static string FixedNameNote(ExtractResult result)
    {
        // Only renames not kept beside an existing file, and only those whose
        // name had to be fixed.
        int count = 0;
        ExtractRename? first = null;
        for (int i = 0; i < result.Renamed.Count; i++)
        {
            ExtractRename rename = result.Renamed[i];
            if (rename.KeptBeside || !rename.NameFixed) { continue; }
            count++;
            if (first is null) { first = rename; }
        }
        if (count == 0 || first is null) { return string.Empty; }

        return " · 윈도우에서 쓸 수 없거나 속기 쉬운 이름 " + Num(count)
            + "개는 이름을 고쳐 저장했습니다(" + first.Name + " → " + first.SavedAs
            + (first.Why.Length > 0 ? " · " + first.Why : string.Empty) + More(count) + ")";
    }

    private static string SameNameNote(ExtractResult result)
    {
        // Only renames not kept beside an existing file and not name fixes:
        // a duplicate name inside one archive.
        int count = 0;
        ExtractRename? first = null;
        for (int i = 0; i < result.Renamed.Count; i++)
        {
            ExtractRename rename = result.Renamed[i];
            if (rename.KeptBeside || rename.NameFixed) { continue; }
            count++;
            if (first is null) { first = rename; }
        }
        if (count == 0 || first is null) { return string.Empty; }

        return " · 같은 이름 " + Num(count)
            + "개를 다른 이름으로 저장("
            + first.SavedAs + " …)";
    }

    private static string ReplacedNote(ExtractResult result)
    {
        if (result.Replaced.Count == 0) { return string.Empty; }
        return " · " + ReplacedText(result.Replaced.Count);
    }

    private static string EncodingNote(ExtractResult result)
    {
        // Said only when names could actually have come out wrong: a clean
        // extraction stays quiet.
        if (result.NameEncoding is null) { return string.Empty; }
        if (result.TotalCount <= 0 || result.OkCount <= 0) { return string.Empty; }
        if (!ZipNames.IsGuess(result.NameEncoding)) { return string.Empty; }
        return " · 이름 글자표는 짐작입니다("
            + Labels.CodePageName(result.NameEncoding.CodePage)
            + ") — 이름이 이상하면 설정의 「글자표」에서 골라 주세요";
    }

    private static string ErrorWithHint(string error, string archivePath)
    {
        // The engine's blanket "could not read" is answered as a broken
        // archive, with the way to try rescuing it.
        if (string.Equals(error, "압축파일을 읽지 못했습니다", StringComparison.Ordinal))
        {
            return Labels.ErrorText("Central directory extends beyond end of file.")
                + ". 「망가진 것 살리기」로 살려 볼 수 있습니다";
        }

        string friendly = Labels.ErrorText(error);

        // An extra line for the not-an-archive case only: ask the sniffer what
        // the bytes themselves look like.
        if (string.IsNullOrEmpty(archivePath)
            || !friendly.EndsWith("아닙니다", StringComparison.Ordinal)
            || friendly.StartsWith("내용이 손상", StringComparison.Ordinal))
        { return friendly; }
        try
        {
            string again = FormatSniffer.ExplainMismatch(ReadHead(archivePath), archivePath);
            return again.Length > 0 ? friendly + " · " + again : friendly;
        }
        catch (Exception)
        {
            return friendly;
        }
    }

    /// <summary>
    /// Whether an entry name and what actually went to disk show the same
    /// name, ignoring slash direction, Unicode normalisation and case.
    /// </summary>
    private static bool SameShownName(string entryName, string onDisk)
    {
        string a = PathGuard.Nfc((entryName ?? string.Empty).Replace('\\', '/')).TrimEnd('/');
        string b = PathGuard.Nfc((onDisk ?? string.Empty).Replace('\\', '/')).TrimEnd('/');
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) { return true; }
        // The entry's last part alone, with no folder on the disk side, is
        // still the same name.
        int slash = a.LastIndexOf('/');
        return slash >= 0 && b.IndexOf('/') < 0
            && string.Equals(a[(slash + 1)..], b, StringComparison.OrdinalIgnoreCase);
    }

    private static byte[] ReadHead(string path)
    {
        try
        {
            using FileStream fs = File.OpenRead(path);
            int n = (int)Math.Min(fs.Length, 40 * 1024);
            var buffer = new byte[n];
            int got = 0;
            while (got < n)
            {
                int k = fs.Read(buffer, got, n - got);
                if (k <= 0) { break; }
                got += k;
            }
            return buffer;
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>The first failed entry with its reason, then a count of the rest.</summary>
    private static string FirstFailure(ExtractResult result, List<ExtractFailure> failed, int failCount)
    {
        if (failed.Count == 0) { return string.Empty; }
        ExtractFailure first = failed[0];
        string reason = Labels.ErrorText(first.Reason);
        string text = ": " + first.Name + (string.IsNullOrEmpty(reason) ? string.Empty
            : " (" + reason + ")");
        // When the existing file was kept, add that fate from the failure line.
        string line = ExtractOperation.FailureLine(result, first, reason);
        int dash = line.LastIndexOf(" — ", StringComparison.Ordinal);
        if (dash >= 0 && result.KeptOld is not null && result.KeptOld.Contains(first.Name))
        { text += line[dash..]; }
        return text + Others(failCount);
    }

    private static string Others(int total) => total <= 1 ? string.Empty
        : " 외 " + Num(total - 1) + "개";
    /// <summary>The tail marker for a list shown by its first item only.</summary>
    private static string More(int total) => total <= 1 ? string.Empty : " …";
    private static string Tail(string? note) => string.IsNullOrEmpty(note) ? string.Empty : " · " + note;
    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}

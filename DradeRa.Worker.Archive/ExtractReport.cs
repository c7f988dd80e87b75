using DradeRa.Contracts;
using DradeRa.Core.Ops;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DradeRa.Worker.Archive;

/// <summary>
/// The extract report's supporting readings as the worker speaks them.
///
/// Those are: the way the worker reads the way a failure was put (a notice is
/// not a mismatch), the naming of the first volume it opens for a split
/// archive, and the wording of the notes that are not a failure at all —
/// keeping what was there, the larger program handed the bits, the link copies.
/// They are plain functions over plain values, kept out of Program.cs.
/// </summary>
public static class ExtractReport
{
    public const string KeptOldText = "원래 있던 파일은 그대로 두었습니다";
    public const string HandedToSevenZipText = "2GB 가 넘어 이 기계의 7-Zip 이 대신 풀었습니다 (덮어쓴 수는 세지 못했습니다)";
    public const string HandedToBandizipText = "럭스집 읽개로는 못 읽어 이 기계의 반디집이 대신 풀었습니다 (덮어쓴 수는 세지 못했습니다)";
    public const string SplitFirstVolumeText = "조각으로 나뉘어 있어 첫 장을 열었습니다: ";

    public static bool IsNotice(ExtractFailure failure) =>
        failure != null && string.Equals(
            failure.Reason, "지움 표시 항목입니다 — 파일을 만들지도 지우지도 않았습니다", StringComparison.Ordinal);

    /// <summary>
    /// Puts ONE finished extraction into the answer sheet, and returns how many
    /// records were found bad. Both extract paths end here: the job's own
    /// extract and the extraction a test run does on its way to the verdict.
    /// The mismatch count is taken as the report's own count OR the failures
    /// placed here, whichever is larger.
    /// </summary>
    public static int Fill(JobResult result, ExtractResult extraction)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        if (extraction == null) throw new ArgumentNullException(nameof(extraction));
        var notes = new List<string>();
        var placed = 0;
        foreach (var failure in extraction.Failures)
        {
            if (IsNotice(failure))
            {
                notes.Add(failure.Name + ": " + failure.Reason);
                continue;
            }
            placed++;
            result.Failed.Add(new JobFailure
            {
                Path = failure.Name,
                Reason = failure.Reason,
                Detail = extraction.KeptOld != null && extraction.KeptOld.Contains(failure.Name) ? KeptOldText : null,
                AboutArchive = failure.AboutArchive ? true : null,
            });
        }
        var mismatches = Math.Max(extraction.FailCount, placed);
        result.FailCount = mismatches;
        if (!string.IsNullOrEmpty(extraction.FormatNote)) notes.Add(extraction.FormatNote);
        if (!string.IsNullOrEmpty(extraction.SplitFirstVolume))
            notes.Add(SplitFirstVolumeText + Path.GetFileName(extraction.SplitFirstVolume));
        if (!string.IsNullOrEmpty(extraction.VolumeNote)) notes.Add(extraction.VolumeNote);
        if (extraction.HandedToSevenZip) notes.Add(HandedToSevenZipText);
        if (extraction.HandedToBandizip) notes.Add(HandedToBandizipText);
        if (extraction.LinkCopies.Count > 0)
            notes.Add("링크 " + extraction.LinkCopies.Count.ToString(CultureInfo.InvariantCulture)
                      + "개는 가리키는 것의 복사본으로 풀었습니다 (진짜 링크는 만들지 않습니다)");

        if (notes.Count > 0) result.Notes = notes;
        var renamed = new List<JobRename>();
        foreach (var rename in extraction.Renamed)
        {
            if (rename.KeptBeside) continue;
            renamed.Add(new JobRename { Name = rename.Name, SavedAs = rename.SavedAs, Why = rename.NameFixed ? rename.Why : null });
        }
        foreach (var rename in extraction.KeptBoth)
            renamed.Add(new JobRename { Name = rename.Name, SavedAs = rename.SavedAs, Why = rename.NameFixed ? rename.Why : null, KeptBeside = true });
        if (renamed.Count > 0) result.Renamed = renamed;
        if (extraction.Skipped.Count > 0) result.Skipped = new List<string>(extraction.Skipped);
        if (extraction.Replaced.Count > 0) result.Replaced = new List<string>(extraction.Replaced);
        if (extraction.Cancelled) result.Cancelled = true;
        return mismatches;
    }
}

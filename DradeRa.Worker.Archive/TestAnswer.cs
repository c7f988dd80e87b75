using DradeRa.Contracts;
using DradeRa.Core.Ops;
using DradeRa.Ui;
using System;
using System.Collections.Generic;

namespace DradeRa.Worker.Archive;

/// <summary>
/// The test page's reading OF a test run as the worker sends it back: the
/// verdict word, the damaged, locked and unwritable records kept apart, and
/// the verdict sentence among the notes.
/// </summary>
public static class TestAnswer
{
    /// <summary>The reason given for an entry that is locked by a password.</summary>
    public const string LockedText = "암호가 걸려 검사하지 못했습니다";

    /// <summary>The verdict's short English key in the contract.</summary>
    public static string WordOf(TestVerdict verdict) => verdict switch
    {
        TestVerdict.Sound => "sound",
        TestVerdict.Damaged => "damaged",
        TestVerdict.Locked => "locked",
        TestVerdict.Unknown => "names",
        TestVerdict.Unchecked => "unchecked",
        TestVerdict.Stopped => "stopped",
        _ => "unchecked",
    };

    /// <summary>
    /// Adds one failure record for every damaged, locked and unwritable entry
    /// a zip verify run found.
    /// </summary>
    public static void AddRows(JobResult result, ZipVerifyResult v)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        if (v == null) throw new ArgumentNullException(nameof(v));
        // Damaged and locked are recorded from the verify result's own lists,
        // never read out of the sentence's wording.
        foreach (var damaged in v.Damaged)
            result.Failed.Add(new JobFailure { Path = damaged.Name, Reason = damaged.Reason });
        // Locked entries are bare names, so every one gets the same reason.
        foreach (var locked in v.Locked)
            result.Failed.Add(new JobFailure { Path = locked, Reason = LockedText });
        // The unwritable list carries "이름: 이유" strings. Split on the LAST
        // ": " so a name's own colon survives; a line without one keeps its
        // text whole in Path.
        foreach (var line in v.Unwritable)
        {
            var cut = line.LastIndexOf(": ", StringComparison.Ordinal);
            // A cut of 0, from a line that starts with ": ", also keeps the whole line in Path so
            // the path is never empty. "a:b: bad" gives Path "a:b" and Reason "bad".
            result.Failed.Add(cut > 0
                ? new JobFailure { Path = line.Substring(0, cut), Reason = line.Substring(cut + 2) }
                : new JobFailure { Path = line, Reason = string.Empty });
        }
    }

    /// <summary>
    /// Fills a test-path JobResult from the outcome of a test run. The answer
    /// is ok only for exit code 0. On success the records placed so far become
    /// notes, not failures; otherwise at least one record names the archive,
    /// and FailCount is at least the number of records placed.
    /// </summary>
    public static void Fill(JobResult result, TestOutcome said, string archivePath)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        if (said == null) throw new ArgumentNullException(nameof(said));
        var notes = new List<string>();
        if (!string.IsNullOrEmpty(said.Sentence)) notes.Add(said.Sentence);

        // Only the exit code decides ok; the verdict does not.
        var ok = said.ExitCode == 0;
        result.Ok = ok;
        if (ok)
        {
            // A sound verdict: whatever was recorded is information, not a finding.
            foreach (var failure in result.Failed)
                notes.Add(failure.Path + ": " + failure.Reason);
            result.Failed.Clear();
            // Reset even if the caller had set a count.
            result.FailCount = 0;
        }
        else
        {
            // A failed test always names at least the archive itself.
            if (result.Failed.Count == 0)
                result.Failed.Add(new JobFailure { Path = archivePath ?? string.Empty, Reason = said.Sentence, AboutArchive = true });
            // Keeps a larger count the caller already set, with null read as 0. A FailCount of 5
            // with 2 records stays 5, and null with 1 record becomes 1.
            result.FailCount = Math.Max(result.FailCount ?? 0, result.Failed.Count);
        }
        if (result.Notes != null) notes.AddRange(result.Notes);
        // Notes run sentence, moved records, then earlier notes. An empty list becomes null rather
        // than an empty Notes.
        result.Notes = notes.Count > 0 ? notes : null;
        // Stopped marks the result cancelled whether or not it passed, and nothing here clears it.
        if (said.Verdict == TestVerdict.Stopped) result.Cancelled = true;
    }
}

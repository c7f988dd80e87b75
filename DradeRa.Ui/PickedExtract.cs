/*
 * Helpers for extracting rows a user picked from an archive listing. Choose cleans the rows into
 * separate file and folder lists. Request and TempRequest turn names into a PickRequest aimed at a
 * real destination or a temporary folder, and KeepPlacement moves a lone temp-extracted file to
 * the path its entry name gives. ReasonText, Shown and Describe turn errors and an ExtractResult
 * into one line for the screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DradeRa.Core.Ops;
using DradeRa.Core.Safety;

namespace DradeRa.Ui;

/// <summary>골라 둔 한 줄 — 이름과 폴더 여부.</summary>
public readonly struct PickedRow
{
    public PickedRow(string name, bool isDirectory)
    {
        // A null name is stored as empty, so Name is never null and Choose can test its Length
        // directly.
        Name = name ?? string.Empty;
        IsDirectory = isDirectory;
    }

    public string Name { get; }
    public bool IsDirectory { get; }
}

/// <summary>골라 둔 줄을 폴더와 파일로 나눈 결과.</summary>
public sealed class PickedChoice
{
    public List<string> Files { get; } = new List<string>();
    public List<string> Folders { get; } = new List<string>();
    public int Count => Files.Count + Folders.Count;
}

/// <summary>골라 둔 줄을 보관함에서 풀 때 쓰는 도움 함수들.</summary>
public static class PickedExtract
{
    /// <summary>쓸 권한이 없을 때 보여 줄 말.</summary>
    public const string DeniedText = "그 자리에 쓸 수 없습니다 (읽기 전용이거나 권한이 없습니다)";

    /// <summary>
    /// 빈 이름을 빼고, 같은 이름은 한 번만 담고, 폴더와 파일을 따로 나눈다.
    /// </summary>
    public static PickedChoice Choose(IReadOnlyList<PickedRow>? picked)
    {
        var result = new PickedChoice();
        if (picked == null) return result;

        // Files and folders keep separate seen-sets with ordinal comparison. So "a" and "A" count
        // as different names, and a file and a folder both named "x" are both kept.
        var seenFiles = new HashSet<string>(StringComparer.Ordinal);
        var seenFolders = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < picked.Count; i++)
        {
            var row = picked[i];
            if (row.Name.Length == 0) continue;
            if (row.IsDirectory)
            {
                // Folders for which ExtractOperation.IsDestinationItself returns true are dropped
                // before the duplicate check. Files are not tested this way.
                if (ExtractOperation.IsDestinationItself(row.Name)) continue;
                if (seenFolders.Add(row.Name)) result.Folders.Add(row.Name);
            }
            else if (seenFiles.Add(row.Name))
            {
                result.Files.Add(row.Name);
            }
        }

        return result;
    }

    /// <summary>골라 둔 줄을 풀 요청.</summary>
    /// <param name="archivePath">보관함 경로. 없으면 빈칸.</param>
    /// <param name="target">풀 자리. 비면 ".".</param>
    /// <param name="password">암호.</param>
    public static PickRequest Request(string archivePath, PickedChoice? choice, string target, string password)
    {
        // An empty or null target becomes ".". Unlike TempRequest, attributes are restored and the
        // overwrite mode comes from OverwriteChoice.Current.
        var request = new PickRequest
        {
            ArchivePath = archivePath ?? string.Empty,
            DestinationRoot = string.IsNullOrEmpty(target) ? "." : target,
            Password = password,
            ForcedCodePage = CodePageChoice.For(archivePath),
            Overwrite = OverwriteChoice.Current(),
            RestoreAttributes = true,
        };
        if (choice != null)
        {
            request.Names = choice.Files;
            request.Folders = choice.Folders;
        }

        return request;
    }

    /// <summary>
    /// 고른 항목만 임시 폴더에 풀어 놓는 요청 — 빈 이름과 겹친 이름은 뺀다.
    /// </summary>
    public static PickRequest TempRequest(string archivePath, IReadOnlyList<string> names, string tempFolder, string password)
    {
        var unique = new List<string>();
        if (names != null)
        {
            for (var i = 0; i < names.Count; i++)
            {
                // Keeps first-seen order and drops empty names and exact repeats: ["a", "", "a",
                // "b"] gives ["a", "b"].
                if (!string.IsNullOrEmpty(names[i]) && !unique.Contains(names[i])) unique.Add(names[i]);
            }
        }

        return new PickRequest
        {
            ArchivePath = archivePath ?? string.Empty,
            Names = unique,
            DestinationRoot = string.IsNullOrEmpty(tempFolder) ? "." : tempFolder,
            Password = password,
            ForcedCodePage = CodePageChoice.For(archivePath),
            Overwrite = ExtractOverwrite.Always, // 임시 폴더이므로 겹치면 덮어쓴다
            RestoreAttributes = false,
        };
    }

    /// <summary>
    /// 한 파일만 풀렸을 때 그 파일을 <paramref name="tempFolder"/> 밑의 <paramref name="entryName"/> 자리로 옮긴다.
    /// 그 자리가 이미 있거나, 이름이 안전하지 않거나, 임시 폴더 밖이거나, 옮기지 못하면 false.
    /// </summary>
    public static bool KeepPlacement(string? tempFolder, string? entryName, IReadOnlyList<string>? writtenFiles)
    {
        if (string.IsNullOrEmpty(tempFolder) || string.IsNullOrEmpty(entryName) || writtenFiles == null) return false;
        // Only a result with exactly one written file is moved. Zero or several files are left
        // where extraction put them.
        if (writtenFiles.Count != 1) return false;
        if (!PathGuard.Check(entryName).Allowed) return false;

        try
        {
            // Forward slashes in the entry name become the platform separator before joining, so
            // "sub/a.txt" lands in tempFolder\sub\a.txt on Windows.
            var placed = Path.Combine(tempFolder, entryName.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(placed)) return false;

            // 임시 폴더 밑에 놓이는 것만 받아들인다
            var root = Path.GetFullPath(tempFolder);
            // Appending the separator stops a sibling folder from passing the prefix test. For
            // root C:\tmp, the path C:\tmp2\x starts with "C:\tmp" but not with "C:\tmp\".
            if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(placed);
            // The comparison ignores case. Names that resolve outside the root, for example
            // through ".." parts, return false.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;

            var parent = Path.GetDirectoryName(full);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            File.Move(writtenFiles[0], placed);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 화면에 보일 이름 — 제어 글자와 숨은 표시 글자를 지운다.
    /// </summary>
    public static string Shown(string? name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;
        var sb = new StringBuilder(name.Length);
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            // Drops characters below U+0020, DEL (U+007F) and whatever PathGuard.IsHiddenMark
            // flags; "a\tb" becomes "ab". All other characters are kept in order.
            if (ch < ' ' || ch == '\x7F' || PathGuard.IsHiddenMark(ch)) continue;
            sb.Append(ch);
        }

        return sb.ToString();
    }

    internal static bool HasHangul(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            // U+AC00 to U+D7A3 is the precomposed Hangul syllable block, so lone jamo do not
            // count.
            if (ch >= '\uAC00' && ch <= '\uD7A3') return true;
        }

        return false;
    }

    /// <summary>
    /// 까닭 글 — 첫 줄만 다듬어 쓰고, 한글이 없는 글이면 <paramref name="fallback"/> 을 돌려준다.
    /// </summary>
    public static string ReasonText(string? message, string fallback)
    {
        var text = message ?? string.Empty;
        // Only the text before the first CR or LF is used: "Bad data\r\nat X" becomes "Bad data"
        // before trimming and Labels.ErrorText.
        var lineEnd = text.IndexOfAny(new[] { '\r', '\n' });
        if (lineEnd >= 0) text = text.Substring(0, lineEnd);
        var label = Labels.ErrorText(text.Trim());
        // The label is used only if it contains a Hangul syllable, so a message that stays in
        // English yields the fallback instead.
        return HasHangul(label) ? label : fallback;
    }

    public static string ReasonText(Exception? ex)
    {
        // Access denial always gets DeniedText. Any other exception, or null, goes through the
        // message path with a write-failure fallback.
        if (ex is UnauthorizedAccessException) return DeniedText;
        return ReasonText(ex?.Message, "파일을 쓰지 못했습니다");
    }

    /// <summary>
    /// 풀기 결과를 한 줄 글로 적는다.
    /// </summary>
    public static string Describe(ExtractResult? result)
    {
        if (result == null) return "풀지 못했습니다";

        var replaced = result.Replaced.Count;
        // Cancellation is checked before Error, so a cancelled run reports only its OK count and
        // overwrites, even if an error is also set.
        if (result.Cancelled)
        {
            return "멈췄습니다: " + N(result.OkCount) + "개까지 했습니다"
                 + (replaced > 0 ? " · 이미 있던 파일 " + N(replaced) + "개를 덮었습니다" : string.Empty);
        }

        var volumeNote = string.IsNullOrEmpty(result.VolumeNote) ? string.Empty : " · " + result.VolumeNote;
        if (result.Error != null)
        {
            return "풀지 못했습니다: " + ReasonText(result.Error, "압축파일을 읽지 못했습니다") + volumeNote;
        }

        var ok = result.OkCount;
        var fail = result.FailCount;
        var failNote = string.Empty;
        // Only the first failure is described. Its name is left out when the failure concerns the
        // archive itself or has an empty name.
        if (fail > 0 && result.Failures.Count > 0)
        {
            var first = result.Failures[0];
            var cause = ReasonText(first.Reason, "내용을 읽지 못했습니다");
            failNote = first.AboutArchive || first.Name.Length == 0
                ? " (" + cause + ")"
                : " (" + Shown(first.Name) + ": " + cause + ")";
        }

        // With nothing extracted, the cases are tried in order: failures, then skips, then nothing
        // at all. For example, ok 0, fail 0, skipped 2 gives the skipped-files line with the
        // target folder.
        if (ok == 0 && fail > 0) return "풀지 못했습니다: 실패 " + N(fail) + "개" + failNote + volumeNote;
        var skipped = result.Skipped.Count;
        if (ok == 0 && skipped > 0) return "풀지 않았습니다: 이미 있는 파일 " + N(skipped) + "개를 건너뛰었습니다 · 위치: " + result.TargetDirectory;
        if (ok == 0) return "풀 것이 없습니다";

        var sb = new StringBuilder();
        sb.Append("풀었습니다: ").Append(N(ok)).Append('개');
        if (fail > 0) sb.Append(" · 실패 ").Append(N(fail)).Append('개').Append(failNote);
        if (replaced > 0) sb.Append(" · 이미 있던 파일 ").Append(N(replaced)).Append("개를 덮었습니다");
        if (skipped > 0) sb.Append(" · 이미 있는 파일 ").Append(N(skipped)).Append("개는 건너뛰었습니다");
        if (result.KeptBoth.Count > 0)
        {
            // Shows the first kept-both name as a sample and adds "…" when there are more.
            sb.Append(" · 이미 있던 파일은 두고 ").Append(N(result.KeptBoth.Count)).Append("개를 새 이름으로 저장(")
              .Append(Shown(result.KeptBoth[0].SavedAs))
              .Append(result.KeptBoth.Count > 1 ? " …)" : ")");
        }

        var fixedCount = 0; var dodgedCount = 0;
        var fixedSample = string.Empty; var dodgedSample = string.Empty;
        // Renamed entries marked KeptBeside are not counted here. The rest split into fixed names
        // and same-name dodges, and each group keeps its first SavedAs as the sample.
        for (var i = 0; i < result.Renamed.Count; i++)
        {
            var moved = result.Renamed[i];
            if (moved.KeptBeside) continue;
            if (moved.NameFixed)
            {
                fixedCount++;
                if (fixedSample.Length == 0) fixedSample = moved.SavedAs;
            }
            else
            {
                dodgedCount++;
                if (dodgedSample.Length == 0) dodgedSample = moved.SavedAs;
            }
        }

        if (fixedCount > 0)
        {
            sb.Append(" · 이름을 고쳐 저장한 것 ").Append(N(fixedCount)).Append("개(")
              .Append(Shown(fixedSample))
              .Append(fixedCount > 1 ? " …)" : ")");
        }

        if (dodgedCount > 0)
        {
            sb.Append(" · 같은 이름 ").Append(N(dodgedCount)).Append("개를 다른 이름으로 저장(")
              .Append(Shown(dodgedSample))
              .Append(dodgedCount > 1 ? " …)" : ")");
        }

        if (result.HandedToSevenZip) sb.Append(" · 이 기계의 7-Zip 이 대신 풀었습니다");
        if (result.HandedToBandizip) sb.Append(" · 이 기계의 반디집이 대신 풀었습니다");
        if (fail > 0) sb.Append(volumeNote); // 실패가 없으면 싣지 않는다
        sb.Append(" · 위치: ").Append(result.TargetDirectory);
        return sb.ToString();
    }

    /// <summary>
    /// Counts are formatted with the invariant culture, whatever the current culture is.
    /// </summary>
    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);
}

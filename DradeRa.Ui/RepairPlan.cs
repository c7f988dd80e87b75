using System.Globalization;
using System.IO;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Zip;

namespace DradeRa.Ui;

/// <summary>The one set of words the repair dialog may show for where its copy goes.</summary>
public sealed class RepairTarget
{
    /// <summary>True only when a copy may be written.</summary>
    public bool Go { get; set; }

    /// <summary>The copy's path, with ".zip" added when the caller typed no extension; empty when <see cref="Go"/> is false.</summary>
    public string OutputPath { get; set; } = string.Empty;

    /// <summary>What the dialog shows when nothing goes forward.</summary>
    public string Said { get; set; } = string.Empty;
}

/// <summary>
/// The repair dialog's wording, target rule and report line. Pure phrase — no dialog, no file
/// write.
/// </summary>
public static class RepairPlan
{
    /// <summary>The save dialog's title.</summary>
    public const string DialogTitle = "살린 것 저장";

    /// <summary>The save dialog's filter line.</summary>
    public const string DialogFilter = "ZIP 압축파일|*.zip";

    /// <summary>The tail the suggested copy's name carries.</summary>
    public const string Suffix = "_살린것";

    /// <summary>What the dialog shows when nothing is decided — no file is opened, none is written.</summary>
    public const string CancelledSaid = "그만두었습니다. 아무것도 쓰지 않았습니다";

    /// <summary>What the dialog shows when the chosen copy would be the file itself — rebuilding a file onto itself would lose the original.</summary>
    public const string SameFileSaid = "원본과 같은 이름으로는 저장하지 않습니다 — 다른 이름을 골라 주세요";

    private const string OriginalKeptTail = " (원본은 그대로 있습니다)";

    /// <summary>
    /// Why the repair must not be run on this source, or null when it may. A source whose content
    /// is another archive format — a 7z, a RAR, a tar — is refused.
    /// </summary>
    public static string InputRefusal(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "살릴 압축파일을 먼저 여세요";
        }
        if (!File.Exists(path))
        {
            return "파일을 찾을 수 없습니다: " + Path.GetFileName(path);
        }
        if (NamedZip(path))
        {
            return null;
        }
        // A name is not the file — sniff the head: a 7z renamed to "x.zip" is still not one.
        ArchiveContent content;
        try
        {
            content = FormatRoute.KindOf(ReadHead(path, 512));
        }
        catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
        {
            return null;
        }
        if (content is ArchiveContent.ZipFamily or ArchiveContent.Unknown or ArchiveContent.EmptyFile)
        {
            return null;
        }
        return "살리기는 ZIP 압축파일에만 됩니다 — 이 파일의 내용은 " + NameOf(content) + " 입니다 (" + Path.GetFileName(path) + ")";
    }

    /// <summary>
    /// Whether the repair should be offered — a file that IS a zip by its head, or one named zip
    /// (including one whose head is unreadable).
    /// </summary>
    public static bool WorthOffering(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return false;
        }
        ArchiveContent content;
        try
        {
            content = FormatRoute.KindOf(ReadHead(path, 512));
        }
        catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
        {
            content = ArchiveContent.Unknown;
        }
        if (content == ArchiveContent.ZipFamily)
        {
            return true;
        }
        return NamedZip(path);
    }

    /// <summary>
    /// What to say for a file that is NOT a zip by its head, or "" when it is one, when it is
    /// unreadable, empty or unknown, or when no file is there.
    /// </summary>
    public static string ContentNote(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return string.Empty;
        }
        ArchiveContent content;
        try
        {
            content = FormatRoute.KindOf(ReadHead(path, 512));
        }
        catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException)
        {
            return string.Empty;
        }
        if (content == ArchiveContent.ZipFamily || content == ArchiveContent.Unknown || content == ArchiveContent.EmptyFile)
        {
            return string.Empty;
        }
        return "이 파일의 내용은 " + NameOf(content) + " 입니다";
    }

    private static bool NamedZip(string path)
    {
        return path.EndsWith(".zip", System.StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".zipx", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The suggested copy beside the source — "&lt;stem&gt;_살린것.zip". When that name is taken
    /// the next " (2)" … " (999)" one is offered.
    /// </summary>
    public static string Suggest(string source)
    {
        return Suggest(source, static candidate => File.Exists(candidate) || Directory.Exists(candidate));
    }

    /// <summary>
    /// The same suggestion with the existence probe injected. <paramref name="taken"/> null means
    /// "nothing is taken".
    /// </summary>
    public static string Suggest(string source, System.Func<string, bool> taken)
    {
        var dir = Path.GetDirectoryName(source) ?? string.Empty;
        if (dir.Length == 0)
        {
            dir = ".";
        }
        var stem = Path.GetFileNameWithoutExtension(source);
        if (stem.Length == 0)
        {
            stem = "압축파일";
        }
        var first = Path.Combine(dir, stem + Suffix + ".zip");
        if (taken is null || !taken(first))
        {
            return first;
        }
        for (var n = 2; n < 1000; n++)
        {
            var candidate = Path.Combine(dir, stem + Suffix + " (" + n.ToString(CultureInfo.InvariantCulture) + ").zip");
            if (!taken(candidate))
            {
                return candidate;
            }
        }
        return first;
    }

    /// <summary>
    /// Whether the dialog's answer may go forward, and to where. A blank answer is no answer; the
    /// source's own name is refused. ".zip" is added when the answer has no extension.
    /// </summary>
    public static RepairTarget Decide(string source, string answer)
    {
        var target = new RepairTarget();
        if (string.IsNullOrWhiteSpace(answer))
        {
            target.Said = CancelledSaid;
            return target;
        }
        var outputPath = answer.Trim();
        if (Path.GetExtension(outputPath).Length == 0)
        {
            outputPath += ".zip";
        }
        if (ZipRepair.OutputIsSource(source, outputPath))
        {
            target.Said = SameFileSaid;
            return target;
        }
        target.Go = true;
        target.OutputPath = outputPath;
        return target;
    }

    /// <summary>
    /// The line the dialog shows when a repair has come back, built from the report. Failures
    /// keep the core's wording.
    /// </summary>
    public static string Describe(RepairResult r, string outputPath)
    {
        return Describe(r, outputPath, null);
    }

    /// <summary>
    /// Same line; when a failure saved nothing, it also names what the source's content reads as.
    /// </summary>
    public static string Describe(RepairResult r, string outputPath, string? sourcePath)
    {
        if (r is null)
        {
            return "살리지 못했습니다";
        }
        var lost = LostTail(r);
        if (r.Error is not null)
        {
            var said = Labels.ErrorText(r.Error);
            if (said.EndsWith(OriginalKeptTail.Trim(), System.StringComparison.Ordinal))
            {
                return "살리지 못했습니다: " + said;
            }
            // When nothing was saved, say what the file reads as.
            var contentNote = r.Saved == 0 ? ContentNote(sourcePath) : string.Empty;
            return "살리지 못했습니다: " + said + lost + (contentNote.Length > 0 ? " — " + contentNote : string.Empty) + OriginalKeptTail;
        }
        return "살렸습니다: " + CountSaid(r) + " → " + Path.GetFileName(outputPath) + lost;
    }

    /// <summary>The count sentence — "N개 가운데 M개" when more were listed than were saved.</summary>
    public static string CountSaid(RepairResult r)
    {
        if (r.Listed > 0 && r.ListedSaved < r.Listed)
        {
            return r.Listed.ToString(CultureInfo.InvariantCulture) + "개 가운데 " + r.ListedSaved.ToString(CultureInfo.InvariantCulture) + "개";
        }
        return r.Saved.ToString(CultureInfo.InvariantCulture) + "개";
    }

    /// <summary>
    /// What was named but not brought back: the count of unsaved items with the first one's name
    /// and reason, or the result's lost count when no item is unsaved.
    /// </summary>
    private static string LostTail(RepairResult r)
    {
        var lostCount = 0;
        var first = string.Empty;
        var why = string.Empty;
        foreach (var item in r.Items)
        {
            if (!item.Saved)
            {
                lostCount++;
                if (lostCount == 1)
                {
                    first = item.Name;
                    why = Labels.ErrorText(item.Reason);
                }
            }
        }
        if (lostCount == 0)
        {
            lostCount = r.Lost;
        }
        if (lostCount == 0)
        {
            return string.Empty;
        }
        var s = " · 못 살린 것 " + lostCount.ToString(CultureInfo.InvariantCulture) + "개";
        if (first.Length > 0)
        {
            s += " (" + first + (why.Length > 0 ? ": " + why : string.Empty)
               + (lostCount > 1 ? " 외 " + (lostCount - 1).ToString(CultureInfo.InvariantCulture) + "개" : string.Empty) + ")";
        }
        return s;
    }

    /// <summary>The first bytes of a file, or fewer when the file is shorter.</summary>
    private static byte[] ReadHead(string path, int count)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = stream.Read(buffer, read, count - read);
            if (n <= 0)
            {
                break;
            }
            read += n;
        }
        if (read == count)
        {
            return buffer;
        }
        var exact = new byte[read];
        System.Array.Copy(buffer, exact, read);
        return exact;
    }

    /// <summary>The name of what a rejected source reads as.</summary>
    private static string NameOf(ArchiveContent content)
    {
        return content switch
        {
            ArchiveContent.SevenZ => "7Z",
            ArchiveContent.Rar => "RAR",
            ArchiveContent.Alzip => "ALZ",
            ArchiveContent.EggFormat => "EGG",
            ArchiveContent.Tar => "TAR",
            ArchiveContent.GZip => "GZ",
            ArchiveContent.BZip2 => "BZ2",
            ArchiveContent.XZ => "XZ",
            ArchiveContent.ZStd => "ZST",
            _ => "다른 형식",
        };
    }
}

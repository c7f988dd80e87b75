using System.IO;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>
/// How to test a file: the route, and whether the result is a real check.
/// </summary>
public sealed class TestPlan
{
    private bool _tarName;

    private TestPlan(TestRoute route, string caveat)
    {
        Route = route;
        Caveat = caveat;
    }

    public TestRoute Route { get; }

    /// <summary>Checks, never writes. Always true.</summary>
    public bool VerifyOnly => true;

    /// <summary>The note Labels.TestCaveat gives for the file.</summary>
    public string Caveat { get; }

    public bool IsTar => _tarName;

    /// <summary>True when the check goes through the extraction line.</summary>
    public bool ViaExtractOperation => Route is TestRoute.BigStream or TestRoute.Tar or TestRoute.ByExtracting;

    /// <summary>
    /// Chooses the route for the file behind the given path.
    /// </summary>
    public static TestPlan For(string path)
    {
        var entry = EntryOf(path);
        using var lease = FormatRoute.Open(entry);
        var caveat = Labels.TestCaveat(entry);
        var tar = LooksLikeTar(entry);
        TestRoute route;
        if (ExtractOperation.IsStreamableSinglePacked(entry))
            route = TestRoute.SinglePacked;
        else
        {
            var big7z = ExtractOperation.IsStreamableBig7z(entry);
            if (!big7z && ExtractOperation.IsStreamableBig(entry))
                route = TestRoute.BigStream;
            else if (!big7z && ExtractOperation.TooBigForUs(entry))
                route = TestRoute.SevenZipTool;
            else if (RarExtract.IsRarFile(entry))
                route = TestRoute.Rar;
            else if (tar)
                route = TestRoute.Tar;
            else if (FormatRoute.Routed(entry).EndsWith(".7z", StringComparison.OrdinalIgnoreCase) ||
                     (ExtractOperation.LooksLikeVolumeName(entry) && big7z) ||
                     (entry.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && SevenZipReader.IsSfx(entry) ||
                      KoreanArchiveExtract.IsAlz(entry) || KoreanArchiveExtract.IsEgg(entry)))
                // A split 7z part, an SFX, ALZ, or EGG all extract to get a verdict.
                route = TestRoute.ByExtracting;
            else if (PackedStream.PackingOf(entry) != PackedStream.Packing.None)
                route = TestRoute.SinglePacked;
            else
                route = TestRoute.Zip;
        }
        return new TestPlan(route, caveat) { _tarName = tar };
    }

    /// <summary>
    /// The file that holds the bytes the test is about, per ArchiveBytes.EntryPoint.
    /// </summary>
    public static string EntryOf(string path)
    {
        if (string.IsNullOrEmpty(path)) return string.Empty;
        try
        {
            var actual = ArchiveBytes.Resolve(path);
            return File.Exists(actual) ? ArchiveBytes.EntryPoint(actual) : actual;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or ArgumentException or NotSupportedException)
        {
            return path;
        }
    }

    public static bool LooksLikeTar(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var name = ArchiveBytes.LogicalName(path).ToLowerInvariant();
        // Plain tar names and the gzip, bzip2, xz, LZMA and zstd compressed ones.
        return name.EndsWith(".tar", StringComparison.Ordinal) ||
               name.EndsWith(".tgz", StringComparison.Ordinal) || name.EndsWith(".tar.gz", StringComparison.Ordinal) ||
               name.EndsWith(".tbz2", StringComparison.Ordinal) || name.EndsWith(".tbz", StringComparison.Ordinal) || name.EndsWith(".tar.bz2", StringComparison.Ordinal) ||
               name.EndsWith(".txz", StringComparison.Ordinal) || name.EndsWith(".tar.xz", StringComparison.Ordinal) ||
               name.EndsWith(".tlz", StringComparison.Ordinal) || name.EndsWith(".tar.lzma", StringComparison.Ordinal) ||
               name.EndsWith(".tzst", StringComparison.Ordinal) || name.EndsWith(".tar.zst", StringComparison.Ordinal);
    }
}

public sealed class TestOutcome
{
    public string Sentence { get; set; } = string.Empty;
    public TestVerdict Verdict { get; set; }
    public int ExitCode { get; set; }
    public PasswordVerdict Password { get; set; }
    internal bool PasswordJudged { get; set; }
}

using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>
/// 보관함에 기억해 둔 암호로 압축파일을 열어 보는 일 — 묻기 전에 기억한 암호를 차례로 시험합니다.
/// 시험하는 손잡이는 압축파일마다 다릅니다: 목록이 잠긴 것은 목록을 읽어 보고, ZIP 은 잠긴 가장 작은 항목을,
/// 그 밖은 가장 작은 파일 하나를 풀어 봅니다.
/// </summary>
public static class PasswordProbe
{
    /// <summary>풀어서 시험할 때 이보다 큰 것은 시험하지 않습니다(오래 걸립니다).</summary>
    public const long ExtractLimitBytes = 64L * 1024 * 1024;

    /// <summary>
    /// 기억한 암호를 하나씩 시험합니다. 손잡이는 기억한 암호가 있을 때만 만들고, 만들지 못하면 가려 볼 길이 없다고 적습니다.
    /// </summary>
    public static PasswordProbeResult Run(IReadOnlyList<string> saved, Func<Func<string, bool>?> opener)
    {
        if (saved.Count == 0) return new PasswordProbeResult { Trace = "기억한 암호가 없다" };
        Func<string, bool>? tryOpen;
        try { tryOpen = opener(); }
        catch (Exception e) { return new PasswordProbeResult { CannotTell = true, Trace = "시험할 손잡이를 못 만들었다: " + Labels.ErrorLine(e) }; }
        if (tryOpen is null) return new PasswordProbeResult { CannotTell = true, Trace = "이 압축파일은 암호를 가려 볼 길이 없다" };

        for (int i = 0; i < saved.Count; i++)
        {
            bool opens;
            try { opens = tryOpen(saved[i]); }
            catch { opens = false; }
            if (opens)
                return new PasswordProbeResult { Password = saved[i], TryOpen = tryOpen, Trace = "기억한 암호 " + saved.Count + "개 가운데 " + (i + 1) + "번째로 열렸다" };
        }
        return new PasswordProbeResult { TryOpen = tryOpen, Trace = "기억한 암호 " + saved.Count + "개가 모두 맞지 않았다" };
    }

    /// <summary>목록부터 잠긴 압축파일 — 그 암호로 목록이 읽히는지 봅니다.</summary>
    public static Func<string, bool> ByListing(string archive) =>
        password => ArchiveSession.Open(archive, CodePageChoice.For(archive), password).Error is null;

    /// <summary>ZIP — 목록은 한 번만 읽고, 잠긴 항목 가운데 가장 작은 것을 풀어 봅니다. 잠긴 항목이 없으면 null.</summary>
    public static Func<string, bool>? OpenZipOnce(string archive)
    {
        int codePage = CodePageChoice.For(archive);
        ZipEntryInfo? smallest = null;
        try
        {
            using var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read);
            foreach (ZipEntryInfo e in ZipArchiveReader.ReadDirectory(stream, codePage).Entries)
                if (e.IsEncrypted && !e.IsDirectory && e.UncompressedSize > 0
                    && (smallest is null || e.CompressedSize < smallest.CompressedSize)) smallest = e;
        }
        catch (Exception) { return null; }
        if (smallest is null) return null;
        string name = smallest.Name;
        return password => PickOperation.PasswordOpens(archive, name, password, codePage, CancellationToken.None);
    }

    /// <summary>
    /// 그 밖의 형식 — 가장 작은 파일 하나를 풀어 봅니다. 눌린 크기를 모르면(한 덩이로 눌린 것) 압축파일 전체 크기로 어림하고,
    /// 너무 크면 null.
    /// </summary>
    public static Func<string, bool>? OpenByExtracting(List<ProbeFile> files, long total, Func<string, string, bool> opens)
    {
        ProbeFile? pick = null;
        foreach (ProbeFile f in files)
            if (f.Size > 0 && (pick is null || Cost(f, total) < Cost(pick, total))) pick = f;
        if (pick is null || Cost(pick, total) > ExtractLimitBytes) return null;
        string name = pick.Name;
        return password => opens(name, password);
    }

    private static long Cost(ProbeFile f, long total) => f.Packed > 0 ? f.Packed : total;
}

/*
 * Checks a RAR archive without writing anything and sums up the outcome as a kind, per-entry
 * counts and an exit code. RAR5 archives are parsed in process. Each entry the reader can unpack
 * is decoded, and the call's success or exception decides whether it counts as good or bad.
 * Entries it cannot unpack are tallied by reason. Old RAR archives always go to 7-Zip's
 * whole-archive test. RAR5 archives do too when nothing failed but some entries could not be
 * checked, and then the helper's verdict decides the exit code.
 */
using DradeRa.Core.Formats.Rar;
using DradeRa.Core.Io;

namespace DradeRa.Core.Ops;

public sealed class RarVerifyResult
{
    public RarVerifyKind Kind { get; set; }

    /// <summary>CRC-32 가 맞은 것.</summary>
    public int Ok { get; set; }

    /// <summary>풀어 보니 틀렸다.</summary>
    public int Bad { get; set; }

    /// <summary>눌러 담긴 방식이라 직접 견주지 못한 것.</summary>
    public int Compressed { get; set; }

    /// <summary>암호가 걸려 직접 견주지 못한 것.</summary>
    public int Locked { get; set; }

    /// <summary>여러 묶음에 걸친 갈래 — 앞선 조각으로는 이 항목이 다 풀리지 않는다.</summary>
    public int Split { get; set; }

    /// <summary>적힌 CRC 가 없어 견주지 못한 것. <see cref="Bad"/> 는 아니다.</summary>
    public int Unsigned { get; set; }

    /// <summary>견주지 못한 갯수.</summary>
    public int Cannot => Compressed + Locked + Split + Unsigned;

    /// <summary>갈래(<see cref="Kind"/>)와 갯수로 본 끝남 값(0·1·2·3).</summary>
    public int ExitCode
    {
        get
        {
            // Example for Counted: Ok 5, Compressed 2 and Bad 0 give Cannot 2, so the code is 3.
            // Any Bad entry gives 1 first. Only when every entry was checked with nothing bad is
            // the code 0.
            switch (Kind)
            {
                case RarVerifyKind.Missing:
                case RarVerifyKind.Unreadable:
                case RarVerifyKind.Cancelled:
                    return 2;
                case RarVerifyKind.OldNoHelper:
                case RarVerifyKind.Unsupported:
                case RarVerifyKind.EncryptedHeaders:
                    return 3;
                case RarVerifyKind.OldViaHelper:
                case RarVerifyKind.MixedViaHelper:
                    return HelperOk ? 0 : 2;
                case RarVerifyKind.StartBroken:
                case RarVerifyKind.Broken:
                    return 1;
                default:
                    if (Bad > 0)
                        return 1;
                    return Cannot > 0 ? 3 : 0;
            }
        }
    }

    /// <summary>7-Zip 시험이 실패한 까닭.</summary>
    public string HelperWhy { get; set; } = string.Empty;

    /// <summary>7-Zip 시험이 통과했는지.</summary>
    public bool HelperOk { get; set; }

    public string Error { get; set; } = string.Empty;

    /// <summary>풀다가 틀린 항목의 이름(목록 순).</summary>
    public List<string> BadNames { get; } = [];
}

public static class RarVerify
{
    public static RarVerifyResult Run(string archivePath, string? password)
        => Run(archivePath, password, null, CancellationToken.None);

    public static RarVerifyResult Run(string archivePath, string? password, OpProgress? progress, CancellationToken token)
    {
        var result = new RarVerifyResult();
        if (!File.Exists(archivePath))
        {
            result.Kind = RarVerifyKind.Missing;
            return result;
        }

        byte[] bytes;
        try
        {
            // Reads the same bytes as extraction does, so an old RAR file yields only its 7-byte
            // head.
            bytes = RarExtract.ReadForUs(archivePath);
        }
        catch (Exception ex)
        {
            result.Kind = RarVerifyKind.Unreadable;
            result.Error = ex.Message;
            return result;
        }

        if (Rar5Reader.IsRar4(bytes))
        {
            // Old RAR is never parsed here. Without 7-Zip it cannot be checked at all.
            if (!SevenZipLocator.Find().Ok)
            {
                result.Kind = RarVerifyKind.OldNoHelper;
                return result;
            }
            result.Kind = RarVerifyKind.OldViaHelper;
            AskHelper(result, archivePath, password);
            return result;
        }

        RarArchiveInfo summary;
        try
        {
            // Parse failures are sorted by exception type: unsupported features, invalid data, and
            // anything else.
            summary = Rar5Reader.Read(bytes);
        }
        catch (NotSupportedException ex)
        {
            result.Kind = RarVerifyKind.Unsupported;
            result.Error = ex.Message;
            return result;
        }
        catch (InvalidDataException ex)
        {
            result.Kind = RarVerifyKind.StartBroken;
            result.Error = ex.Message;
            return result;
        }
        catch (Exception)
        {
            result.Kind = RarVerifyKind.Broken;
            return result;
        }
        if (summary.IsEncryptedHeaders)
        {
            result.Kind = RarVerifyKind.EncryptedHeaders;
            return result;
        }
        var total = 0;
        // Only files are counted, matching index below, which advances only for files, so progress
        // runs from 1 to total.
        for (var i = 0; i < summary.Entries.Count; i++)
            if (!summary.Entries[i].IsDirectory)
                total++;
        var index = 0;
        for (var i = 0; i < summary.Entries.Count; i++)
        {
            if (token.IsCancellationRequested)
            {
                result.Kind = RarVerifyKind.Cancelled;
                return result;
            }
            var entry = summary.Entries[i];
            if (entry.IsDirectory)
                continue;
            index++;
            if (!entry.CanExtract)
            {
                // Encryption is checked before splitting, so an encrypted split entry counts only
                // under Locked.
                if (entry.IsEncrypted)
                    result.Locked++;
                else if (entry.IsSplit)
                    result.Split++;
                else
                    result.Compressed++;
            }
            else
            {
                try
                {
                    // The unpacked bytes are discarded. Only whether the call throws matters, and
                    // an entry without a stored CRC counts as Unsigned rather than Ok.
                    Rar5Reader.ExtractStored(bytes, entry);
                    if (entry.HasCrc)
                        result.Ok++;
                    else
                        result.Unsigned++;
                }
                catch (Exception)
                {
                    result.Bad++;
                    result.BadNames.Add(entry.Name);
                }
            }
            if (progress is not null)
                progress(index, total, entry.Name);
        }

        // This path is skipped when any entry is bad, so the exit code stays 1. Otherwise 7-Zip
        // tests the whole archive, and for this kind the exit code depends only on HelperOk, while
        // the counts are kept.
        if (result.Bad == 0 && result.Cannot > 0 && SevenZipLocator.Find().Ok)
        {
            result.Kind = RarVerifyKind.MixedViaHelper;
            AskHelper(result, archivePath, password);
            return result;
        }
        result.Kind = RarVerifyKind.Counted;
        return result;
    }

    private static void AskHelper(RarVerifyResult v, string archivePath, string? password)
    {
        var test = SevenZipTool.Test(archivePath, password);
        v.HelperOk = test.Ok;
        if (!test.Ok)
        {
            var why = test.Error ?? string.Empty;
            // A null error becomes empty. When the message begins with the known leading phrase,
            // that phrase is swapped for other wording and the rest of the message is kept.
            if (why.StartsWith("풀지 못했습니다 ", StringComparison.Ordinal))
                why = "이상이 있습니다 " + why.Substring("풀지 못했습니다 ".Length);
            v.HelperWhy = why;
        }
    }
}

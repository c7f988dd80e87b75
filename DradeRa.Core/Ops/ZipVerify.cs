using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Safety;

namespace DradeRa.Core.Ops;

/// <summary>
/// ZIP 을 풀지 않고 항목마다 끝까지 읽어 맞춰 봅니다. 깨진 것, 암호가 걸려 보지 못한 것,
/// 윈도우에 풀 수 없는 이름과 풀 때 고쳐 쓸 이름을 따로 모읍니다.
/// </summary>
public static class ZipVerify
{
    /// <summary>ZIP 을 검사합니다. 목록을 읽지 못하면 그 까닭을 <see cref="ZipVerifyResult.Kind"/> 로 알립니다.</summary>
    public static ZipVerifyResult Run(string path, int codePage, string? password, OpProgress progress, CancellationToken token)
    {
        var v = new ZipVerifyResult();
        if (!File.Exists(path))
        {
            v.Kind = ZipVerifyKind.Missing;
            v.Error = ExtractOperation.MissingText;
            return v;
        }

        Stream zip;
        List<ZipEntryRaw> raws;
        try
        {
            zip = ExtractOperation.OpenZipStream(path);
        }
        catch (Exception ex) when (ex is IOException and not EndOfStreamException or UnauthorizedAccessException)
        {
            v.Kind = ZipVerifyKind.File;
            v.Error = ex.Message;
            return v;
        }
        catch (InvalidDataException ex)
        {
            v.Kind = ZipVerifyKind.Unreadable;
            v.Error = ex.Message;
            return v;
        }

        using (zip)
        {
            try
            {
                raws = ExtractOperation.ZipRaws(zip);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException)
            {
                v.Kind = ExtractOperation.SaysTruncated(ex) ? ZipVerifyKind.Truncated
                    : ex.Message == ExtractOperation.NotZipText ? ZipVerifyKind.NotArchive
                    : ex is InvalidDataException ? ZipVerifyKind.Unreadable
                    : ZipVerifyKind.File;
                v.Error = ex.Message;
                return v;
            }

            int legacy = ZipNames.Decide(raws, codePage).CodePage;
            v.Total = raws.Count;
            for (int i = 0; i < raws.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    v.Kind = ZipVerifyKind.Stopped;
                    return v;
                }

                ZipEntryRaw raw = raws[i];
                string name = ZipNames.Resolve(raw, legacy);
                progress?.Invoke(i, raws.Count, name);
                if (!(raw.IsDirectory && ExtractOperation.IsDestinationItself(name)))
                {
                    PathGuardResult guard = PathGuard.ForExtract(name);
                    if (!guard.Allowed)
                    {
                        v.Unwritable.Add(name + ": " + guard.Reason);
                    }
                    else if (guard.Changed)
                    {
                        v.WillRename.Add(name + " → " + guard.SafeRelativePath.TrimEnd('/'));
                    }
                }

                if (raw.IsEncrypted && string.IsNullOrEmpty(password))
                {
                    v.Locked.Add(name);
                    continue;
                }

                try
                {
                    ZipEntryReader.VerifyEntry(zip, raw, password ?? string.Empty);
                    if (!raw.IsDirectory)
                    {
                        v.Normal++;
                    }
                }
                catch (OperationCanceledException)
                {
                    v.Kind = ZipVerifyKind.Stopped;
                    return v;
                }
                catch (Exception ex)
                {
                    v.Damaged.Add(new ZipVerifyIssue
                    {
                        Name = name,
                        Reason = ExtractOperation.SaysWrongPassword(ex) ? ExtractOperation.WrongPasswordText : ExtractOperation.ReasonOf(ex),
                    });
                }
            }

            progress?.Invoke(raws.Count, raws.Count, string.Empty);
        }

        v.Kind = ZipVerifyKind.Counted;
        return v;
    }

    /// <summary>암호가 걸려 읽지 못했다는 까닭인지 — 깨진 것과 달리 「알 수 없음」으로 셉니다.</summary>
    public static bool IsLockedReason(string reason) =>
        !string.IsNullOrEmpty(reason)
        && (reason.Contains("password is required", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("암호가 필요", StringComparison.Ordinal)
            || reason.Contains("암호가 걸", StringComparison.Ordinal));
}

/*
 * Computes file digests for a list of paths, either as one chosen kind or as all four kinds at
 * once. RunExpanded first flattens selected folders into their files through ExpandFolders and
 * hands that list to Run. It then appends any folders it could not read as failed items. Run
 * hashes the paths in parallel through ParallelRunner and writes each item into its own slot, so
 * the output keeps input order, while progress reports a count of finished files. HashFile
 * computes one kind per file, and HashFileAll reads the file once and feeds every algorithm from
 * the same buffer.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using DradeRa.Core.Hashing;

namespace DradeRa.Core.Ops;

/// <summary>지문을 살필 파일 하나.</summary>
public sealed class HashItem
{
    public string Path { get; set; } = string.Empty;

    public string Digest { get; set; } = string.Empty;

    public long Size { get; set; }

    /// <summary>null이 아니면 그 파일은 살피지 못한 것입니다.</summary>
    public string? Error { get; set; }
}

/// <summary>지문 살피기의 결과.</summary>
public sealed class HashResult
{
    public HashKind Kind { get; set; }

    public List<HashItem> Items { get; set; } = [];

    public int OkCount { get; set; }

    public int FailCount { get; set; }

    /// <summary>취소되어 끝까지 살피지 못했습니다.</summary>
    public bool Cancelled { get; set; }

    /// <summary>살필 것이 없었을 때.</summary>
    public string? Error { get; set; }
}

/// <summary>파일 지문 살피기 — 진행률은 다 살핀 수로 오고, 파일 사이는 겹쳐 돕니다.</summary>
public static class HashOperation
{
    /// <summary>
    /// 고른 것을 파일끼리로 — 폴더는 그 안의 파일까지 내려갑니다.
    /// </summary>
    public static List<string> ExpandFolders(IReadOnlyList<string> paths,
                                              List<string>? unreadable = null)
    {
        var files = new List<string>();
        // A null list yields an empty list rather than an exception.
        if (paths is null) return files;
        for (int i = 0; i < paths.Count; i++)
        {
            string path = paths[i];
            // Anything that is not an existing folder, including a missing path, passes through
            // unchanged, so Run can report it as its own item.
            if (!Directory.Exists(path)) { files.Add(path); continue; }
            try
            {
                // IgnoreInaccessible skips subfolders that cannot be opened instead of throwing.
                // AttributesToSkip = 0 includes hidden and system files, which the default options
                // leave out.
                var found = Directory.GetFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 });
                // Sorting happens per folder, so the given paths keep their order and each
                // folder's files follow in case-insensitive order, e.g. "b.txt" before "C.txt".
                Array.Sort(found, StringComparer.OrdinalIgnoreCase);
                files.AddRange(found);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // With a collection list, the folder is reported separately. Without one, it stays
                // in the output and Run later marks it with its "this is a folder" error.
                if (unreadable is not null) unreadable.Add(path);
                else files.Add(path);
            }
        }
        return files;
    }

    /// <summary><see cref="ExpandFolders"/> 뒤에 지문을 살핍니다 — 못 여는 폴더는 결과에 실패로 남습니다.</summary>
    public static HashResult RunExpanded(IReadOnlyList<string> paths, HashKind kind,
                                         OpProgress? progress, CancellationToken token)
    {
        // Empty or null input goes straight to Run, which sets the "pick files" message. The !
        // only quiets the nullability check.
        if (paths is null || paths.Count == 0)
            return Run(paths!, kind, progress, token);   // 그쪽이 안내 문구를 맞춰 냅니다
        var unreadable = new List<string>();
        var files = ExpandFolders(paths, unreadable);
        HashResult result;
        if (files.Count > 0) result = Run(files, kind, progress, token);
        else
        {
            result = new HashResult { Kind = kind };
            // When nothing expanded and no folder failed, this message is the whole result. When
            // only unreadable folders were found, there is no Error text and the folders are
            // listed as failed items instead.
            if (unreadable.Count == 0) { result.Error = "폴더 안에 파일이 없습니다"; return result; }
        }
        // 읽지 못한 폴더도 실패로 남깁니다.
        for (int i = 0; i < unreadable.Count; i++)
        {
            // These failures are added after the hashed items, and OkCount is left as Run set it.
            result.Items.Add(new HashItem { Path = unreadable[i], Error = "폴더를 읽지 못했습니다" });
            result.FailCount++;
        }
        return result;
    }

    /// <summary>한 파일의 CRC-32·MD5·SHA-1·SHA-256 넷 — 한 번에 읽으니 파일은 한 번만 읽습니다.</summary>
    public static Dictionary<string, string> HashFileAll(string path)
    {
        var d = new Dictionary<string, string>();
        uint crc = Crc32.Begin();
        using var stream = File.OpenRead(path);
        using var md5 = MD5.Create();
        using var sha1 = SHA1.Create();
        using var sha256 = SHA256.Create();
        // Each 64 KiB chunk is fed to all four algorithms in the same pass, so the file is read
        // from disk once.
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            crc = Crc32.Update(crc, buffer.AsSpan(0, read));
            md5.TransformBlock(buffer, 0, read, null, 0);
            sha1.TransformBlock(buffer, 0, read, null, 0);
            sha256.TransformBlock(buffer, 0, read, null, 0);
        }
        // Finishing with an empty final block completes each hash, and the Hash property is only
        // available after this call.
        md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        sha1.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // CRC is formatted as eight lowercase hex digits with leading zeros, e.g. 0x1A2B becomes
        // "00001a2b".
        d["crc32"] = Crc32.Finish(crc).ToString("x8", CultureInfo.InvariantCulture);
        // Convert.ToHexString gives uppercase, which is lowered to match the CRC text and
        // HashFile's output.
        d["md5"] = Convert.ToHexString(md5.Hash!).ToLowerInvariant();
        d["sha1"] = Convert.ToHexString(sha1.Hash!).ToLowerInvariant();
        d["sha256"] = Convert.ToHexString(sha256.Hash!).ToLowerInvariant();
        return d;
    }

    public static HashResult Run(IReadOnlyList<string> paths, HashKind kind,
                                 OpProgress? progress, CancellationToken token)
    {
        var result = new HashResult { Kind = kind };
        if (paths is null || paths.Count == 0)
        {
            result.Error = "파일을 골라 주세요";
            return result;
        }

        // 디스크 일이니 넓게 벌립니다 — 순서는 여기서 둡니다(ParallelRunner 규약).
        var items = new HashItem[paths.Count];
        int total = paths.Count;
        int done = 0;
        // Each callback writes only its own slot items[i], so the results need no lock. The shared
        // counter goes through Interlocked.
        ParallelRunner.ForEach(paths, 0, token, (i, path) =>
        {
            var item = new HashItem { Path = path };

            // The folder check comes first so a folder gets its own message rather than "file not
            // found".
            if (Directory.Exists(path))
            {
                item.Error = "폴더입니다. 폴더 안의 파일을 골라 주세요";
                item.Digest = string.Empty;
            }
            else if (!File.Exists(path))
            {
                item.Error = "파일을 찾을 수 없습니다";
                item.Digest = string.Empty;
            }
            else
            {
                try
                {
                    var info = new FileInfo(path);
                    item.Size = info.Length;
                    // Size is read before hashing. If hashing then throws, both Size and Digest
                    // are reset, so a failed item shows size 0.
                    item.Digest = HashFile(path, kind);
                }
                catch (Exception ex)
                {
                    item.Error = ex.Message;
                    item.Digest = string.Empty;
                    item.Size = 0;
                }
            }

            items[i] = item;
            // Callbacks run concurrently, so the finished count rises steadily but the path
            // reported with it can come from any index.
            int finished = Interlocked.Increment(ref done);
            progress?.Invoke(finished, total, path);
        });

        result.Items = new List<HashItem>(items);
        int ok = 0, fail = 0;
        foreach (var item in result.Items)
        {
            // An item counts as failed only when Error is set; an empty Digest alone does not
            // decide it.
            if (item.Error is null) ok++; else fail++;
        }
        result.OkCount = ok;
        result.FailCount = fail;
        // Cancelled comes from the token after the run, whatever number of items had finished.
        if (token.IsCancellationRequested) result.Cancelled = true;
        return result;
    }

    public static string HashFile(string path, HashKind kind)
    {
        using var stream = File.OpenRead(path);
        // CRC-32 is computed by hand in chunks. In the switch below, any kind other than Sha1 or
        // Md5, including unlisted values, falls back to SHA-256.
        if (kind == HashKind.Crc32)
        {
            uint crc = Crc32.Begin();
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                crc = Crc32.Update(crc, buffer.AsSpan(0, read));
            return Crc32.Finish(crc).ToString("x8", CultureInfo.InvariantCulture);
        }

        using HashAlgorithm algo = kind switch
        {
            HashKind.Sha1 => SHA1.Create(),
            HashKind.Md5 => MD5.Create(),
            _ => SHA256.Create(),
        };
        byte[] hash = algo.ComputeHash(stream);
        // Two lowercase hex characters are written per byte, so the text is twice the hash length,
        // e.g. 64 characters for SHA-256.
        var sb = new StringBuilder(hash.Length * 2);
        for (int i = 0; i < hash.Length; i++)
            sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>결과에 적힐 표기.</summary>
    public static string KindName(HashKind kind) => kind switch
    {
        HashKind.Crc32 => "CRC32",
        HashKind.Md5 => "MD5",
        HashKind.Sha1 => "SHA-1",
        HashKind.Sha256 => "SHA-256",
        _ => "알 수 없음",
    };
}

/*
 * Downloads an update installer into the temp folder and keeps it only if all checks pass: an
 * allowed URL, a matching size when one is given, and acceptance by UpdateService.HashMatches.
 * RunAsync reports the outcome in an UpdateDownload with a message instead of passing errors up.
 * Each failure after writing may have begun goes through DeleteFile, so a rejected or partial file
 * is not left behind.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DradeRa.Core.Update;

/// <summary>
/// 새 판의 설치 파일을 우리 봉우리에서만 받는다
/// 받은 파일의 지문이 알림표의 sha256과 다르면 파일을 지우고 그만둔다
/// </summary>
public sealed class UpdateDownload
{
    /// <summary>
    /// When Ok is true, SavedPath names a file that passed both checks; otherwise Error carries the
    /// message.
    /// </summary>
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public string SavedPath { get; set; } = "";
}

public static class UpdateDownloader
{
    /// <summary>받을 자리의 앞부분 — 이 밖의 자리는 받지 않는다</summary>
    public const string AllowedPrefix = "https://updates.example/dradera/";

    /// <summary>받을 자리를 넘기기 전에 한 번 더 살펴본다</summary>
    /// <returns>오류 문장, 괜찮으면 null</returns>
    public static string? CheckUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return "받을 자리가 없습니다";
        if (!url.StartsWith(AllowedPrefix, StringComparison.Ordinal))
            return "우리 자리가 아닌 곳에서는 받지 않습니다";
        // Any ".." is refused, even one inside a file name such as "a..msi".
        if (url.Contains("..", StringComparison.Ordinal)) return "주소에 쓸 수 없는 글자가 있습니다";
        // The check is case-sensitive, so ".MSI" is refused.
        if (!url.EndsWith(".msi", StringComparison.Ordinal)) return "설치 파일이 아닙니다";
        return null;
    }

    /// <summary>알림표의 sizeBytes와 받은 길이를 견준다(0이면 그냥 넘어간다)</summary>
    /// <returns>오류 문장, 괜찮으면 null</returns>
    public static string? CheckSize(long expected, long actual)
    {
        // Example: expected 5000 with 4096 received gives "(4096 / 5000)". An expected value of
        // zero or less skips the check.
        if (expected > 0 && expected != actual)
            return "받은 크기가 다릅니다 (" + actual + " / " + expected + ")";
        return null;
    }

    /// <summary>
    /// 받은 파일을 둘 자리
    /// version의 숫자와 점만 써서 %TEMP%\LuxZip-&lt;숫자들&gt;.msi
    /// </summary>
    public static string TargetPath(string version)
    {
        // Only digits and dots are kept, so "v1.1.7" gives DradeRa-1.1.7.msi.
        string digits = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where((IEnumerable<char>)version, c => char.IsDigit(c) || c == '.')));
        // With no digits at all, for example "beta", the name becomes DradeRa-new.msi.
        if (digits.Length == 0) digits = "new";
        return Path.Combine(Path.GetTempPath(), "DradeRa-" + digits + ".msi");
    }

    /// <remarks>
    /// progress는 있으면 받은 비율(0~1)을 보고한다
    /// ct에서 중단 신호를 받으면 받던 파일을 지우고 "그만두었습니다"를 돌려준다
    /// </remarks>
    public static async Task<UpdateDownload> RunAsync(
        HttpClient http,
        string? url,
        string? sha256,
        long sizeBytes,
        string? version,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        var run = new UpdateDownload();
        string targetPath = TargetPath(version);

        try
        {
            string? urlError = CheckUrl(url);
            if (urlError is not null)
            {
                run.Ok = false;
                run.Error = urlError;
                return run;
            }

            // A leftover file is removed first. If that fails, the failure is ignored and
            // FileMode.Create overwrites the file later.
            if (File.Exists(targetPath))
            {
                try { File.Delete(targetPath); } catch { }
            }

            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // instead of being buffered whole.
            var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
            {
                run.Ok = false;
                run.Error = "받지 못했습니다 (" + (int)resp.StatusCode + ")";
                return run;
            }

            long? contentLength = resp.Content.Headers.ContentLength;
            // Without a positive Content-Length there is no total to divide by, so no progress is
            // reported.
            bool hasProgress = progress is not null && contentLength.HasValue && contentLength.Value > 0;
            long totalBytes = hasProgress ? contentLength!.Value : 0L;
            long receivedBytes = 0L;

            using (var src = await resp.Content.ReadAsStreamAsync(ct))
            using (var dst = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {
                var buffer = new byte[8192];
                int bytesRead;
                while ((bytesRead = await src.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, bytesRead), ct).ConfigureAwait(false);
                    receivedBytes += bytesRead;
                    if (hasProgress) progress!.Report((double)receivedBytes / totalBytes);
                }
            }

            // 길이가 다르면 설치 파일이 잘린 것이다
            string? sizeError = CheckSize(sizeBytes, receivedBytes);
            if (sizeError is not null)
            {
                DeleteFile(targetPath);
                run.Ok = false;
                run.Error = sizeError;
                return run;
            }

            // The using blocks have already closed the file before it reaches the hash check.
            if (!UpdateService.HashMatches(targetPath, sha256))
            {
                DeleteFile(targetPath);
                run.Ok = false;
                run.Error = string.IsNullOrWhiteSpace(sha256)
                    ? "알림표에 검사값이 없어 받은 파일을 믿을 수 없습니다"
                    : "받은 파일이 알림표와 다릅니다";
                return run;
            }

            run.Ok = true;
            run.SavedPath = targetPath;
            return run;
        }
        catch (OperationCanceledException)
        {
            // This catch sits before the general one, so cancelling through ct gives its own
            // message.
            DeleteFile(targetPath);
            run.Ok = false;
            run.Error = "그만두었습니다";
            return run;
        }
        catch
        {
            // Any other exception, such as a network or file error, gets a generic message.
            DeleteFile(targetPath);
            run.Ok = false;
            run.Error = "받지 못했습니다";
            return run;
        }
    }

    private static void DeleteFile(string path)
    {
        // Errors are swallowed so that cleanup inside the catch blocks cannot throw again.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* 이미 없으면 그냥 둔다 */ }
    }
}

namespace DradeRa.Core.Ops;

/// <summary>
/// 압축 파일을 만든다. 만드는 파일은 늘 옆의 작업 파일에 먼저 쓰고, 다 쓴 뒤에 제 이름으로 바꿔 놓는다.
/// </summary>
public static partial class CompressOperation
{
    private static readonly string[] Formats = { "zip", "7z", "tar", "tgz", "tbz2", "txz", "tzst", "gz", "bz2", "xz", "zst", "sfx" };

    /// <summary>암호를 걸 수 있는 형식인지 — zip(AES-256)과 7z(7zAES).</summary>
    public static bool PasswordSupported(string format) => Shape(format) is "zip" or "7z";

    /// <summary>조각(.001 …)으로 나눠 만들 수 있는 형식인지 — 스스로 풀리는 파일만 못 나눕니다.</summary>
    public static bool VolumeSupported(string format) => Array.IndexOf(Formats, Shape(format)) >= 0 && Shape(format) != "sfx";

    private static string Shape(string? format) => (format ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// <paramref name="path"/> 옆의 작업 파일에 <paramref name="write"/>로 쓴 뒤 제자리로 옮긴다.
    /// 쓰다가 멈추면 작업 파일만 지우고, 이미 있던 파일은 그대로 둔다.
    /// </summary>
    public static void WriteViaTemp(string path, Action<FileStream> write)
    {
        string work;
        do { work = path + ".dradera-" + Guid.NewGuid().ToString("N")[..8] + ".part"; }
        while (File.Exists(work) || Directory.Exists(work));
        try
        {
            using (var fs = new FileStream(work, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                write(fs);
            File.Move(work, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(work); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}

using System.Buffers.Binary;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Formats.Tar;
using DradeRa.Core.Formats.Zip;

namespace DradeRa.Core.Ops;

/// <summary>
/// 항목의 때와 표시. 압축파일마다 다르게 적힌 때를 UTC 로 모으고, 푼 파일·폴더에 되살리며,
/// 목록에 보일 때는 이 컴퓨터의 시각으로 바꿉니다.
/// </summary>
public static class EntryStamp
{
    /// <summary>FILETIME 으로 나타낼 수 있는 가장 늦은 때.</summary>
    private static readonly long LastFileTime = DateTime.MaxValue.ToFileTimeUtc();

    /// <summary>압축파일에 벽시계 그대로 적힌 때(ALZ·EGG·RAR 의 DOS 시각 따위)를 UTC 로. UTC 로 온 것은 그대로 둡니다.</summary>
    public static DateTime? FromClock(DateTime? clock) => clock?.Kind == DateTimeKind.Utc ? clock : clock?.ToUniversalTime();

    /// <summary>7z 항목의 때(UTC 로 적힌 FILETIME)와 Win32 속성. 속성의 위 16비트는 유닉스 권한이라 뺍니다.</summary>
    public static EntryMeta FromSevenZip(SevenZipEntry entry) => new EntryMeta(entry.Modified, (FileAttributes)(entry.Attributes & 0xFFFF));

    /// <summary>tar 항목의 때 — 확장 머리의 정밀한 때가 있으면 그것을, 없으면 유닉스 초를 씁니다.</summary>
    public static EntryMeta FromTar(TarEntry entry) =>
        new EntryMeta(entry.ModifiedExactUtc ?? FromUnix(entry.ModifiedUnix), FileAttributes.None);

    /// <summary>
    /// ZIP 항목이 고쳐진 때(UTC). NTFS 덧붙임(0x000A)과 유닉스 때 덧붙임(0x5455)이 있으면 그것을,
    /// 없으면 이 컴퓨터 시각으로 적힌 DOS 날짜·시각을 씁니다.
    /// </summary>
    public static DateTime? ZipModifiedUtc(ZipEntryRaw raw)
    {
        ReadOnlySpan<byte> ntfs = ZipExtraField.Find(raw.ExtraBytes, ZipExtraField.NtfsHeaderId).Span;
        // 앞의 4바이트는 비워 둔 자리, 그 뒤로 (꼬리표, 크기, 내용)이 잇따릅니다. 꼬리표 1 의 첫 8바이트가 고친 때입니다.
        for (int at = 4; at + 4 <= ntfs.Length; at += 4 + BinaryPrimitives.ReadUInt16LittleEndian(ntfs[(at + 2)..]))
        {
            if (BinaryPrimitives.ReadUInt16LittleEndian(ntfs[at..]) == 1 && at + 12 <= ntfs.Length)
            {
                long fileTime = BinaryPrimitives.ReadInt64LittleEndian(ntfs[(at + 4)..]);
                if (fileTime > 0 && fileTime <= LastFileTime)
                {
                    return DateTime.FromFileTimeUtc(fileTime);
                }
            }
        }

        ReadOnlySpan<byte> unix = ZipExtraField.Find(raw.ExtraBytes, ZipExtraField.UnixTimeHeaderId).Span;
        if (unix.Length >= 5 && (unix[0] & 1) != 0)
        {
            return FromUnix(BinaryPrimitives.ReadInt32LittleEndian(unix[1..]));
        }

        return raw.DosDate == 0 ? null : FromClock(DosDateTime.ToDateTime(raw.DosDate, raw.DosTime));
    }

    /// <summary>폴더 항목의 자리를 만듭니다. 없던 폴더면 새로 만든 것으로 적어 둡니다.</summary>
    public static void MakeDirectory(ExtractResult r, string path)
    {
        if (Directory.Exists(path))
        {
            return;
        }

        Directory.CreateDirectory(path);
        r.MadeDirectories.Add(path);
    }

    /// <summary>
    /// 폴더의 때는 안에 파일이 다 들어간 뒤에 붙여야 남으므로(파일을 쓰면 폴더의 때가 바뀝니다) 적어 두기만 합니다.
    /// </summary>
    public static void NoteDirectory(ExtractResult r, string path, EntryMeta meta)
    {
        r.PendingDirectories[path] = meta;
    }

    /// <summary>
    /// 푼 파일에 받아 온 표시(Zone.Identifier), 고친 때, 읽기 전용·숨김 표시를 붙입니다.
    /// 표시를 붙이지 못해도 푼 내용은 성하므로 실패로 치지 않습니다.
    /// </summary>
    public static void StampFile(ExtractResult r, string path, EntryMeta meta)
    {
        try
        {
            // 받아 온 표시는 NTFS 의 딸린 흐름이라 윈도우에만 있습니다. 쓰면 파일의 때가 바뀌므로 먼저 씁니다.
            if (r.ZoneMark != null && OperatingSystem.IsWindows())
            {
                File.WriteAllBytes(path + ":Zone.Identifier", r.ZoneMark);
            }

            if (meta.ModifiedUtc is { } modified)
            {
                File.SetLastWriteTimeUtc(path, modified);
            }

            FileAttributes marks = meta.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden);
            if (r.RestoreAttributes && marks != 0)
            {
                File.SetAttributes(path, File.GetAttributes(path) | marks);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
        }
    }

    /// <summary>목록에 보일 때 — UTC 로 적힌 것은 이 컴퓨터 시각으로, 벽시계로 적힌 것은 그대로.</summary>
    public static DateTime? ShownLocal(DateTime? stamp) => stamp?.Kind == DateTimeKind.Utc ? stamp.Value.ToLocalTime() : stamp;

    /// <summary>유닉스 초를 이 컴퓨터 시각으로. 나타낼 수 없는 값이면 null.</summary>
    public static DateTime? ShownLocalFromUnix(long seconds) => FromUnix(seconds)?.ToLocalTime();

    private static DateTime? FromUnix(long seconds) =>
        seconds < -62135596800L || seconds > 253402300799L ? null : DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
}

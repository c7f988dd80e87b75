using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DradeRa.Core.Io;

/// <summary>
/// 이름이 달라도 같은 파일인지 가리는 (볼륨, 파일 번호) 짝.
/// Windows는 볼륨 일련번호와 파일 인덱스, 그 밖에서는 장치 번호와 inode를 쓴다.
/// </summary>
public static class FileIdentity
{
    public static bool TryGet(string path, out ulong volume, out ulong index)
    {
        volume = 0; index = 0;
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                // struct stat의 앞 두 칸(st_dev, st_ino)은 x64·arm64 리눅스에서 모두 8바이트씩이다
                var st = new byte[256];
                if (stat(path, st) != 0) return false;
                volume = BitConverter.ToUInt64(st, 0); index = BitConverter.ToUInt64(st, 8);
                return true;
            }
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (!GetFileInformationByHandle(handle, out var info)) return false;
            volume = info.VolumeSerialNumber;
            index = ((ulong)info.FileIndexHigh << 32) | info.FileIndexLow;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    public static bool Same(string a, string b)
        => TryGet(a, out var va, out var ia) && TryGet(b, out var vb, out var ib) && va == vb && ia == ib;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation info);

    [DllImport("libc", SetLastError = true)]
    private static extern int stat([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] buffer);
}

using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DradeRa.App;

/// <summary>
/// 탐색기가 쓰는 작은 그림(16×16) — 파일은 확장자마다, 폴더는 하나를 한 번만 얻어 둡니다.
/// 파일을 읽지 않고 이름만 보므로 압축파일 안의 항목에도 씁니다.
/// </summary>
internal static class ShellIcons
{
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>이름(경로)의 그림. 얻지 못하면 null — 줄은 그림 없이 보입니다.</summary>
    public static ImageSource? For(string name, bool isFolder)
    {
        string ext = isFolder ? "\\" : Path.GetExtension((name ?? string.Empty).TrimEnd('/', '\\'));
        if (!isFolder && ext.Length == 0) ext = ".";
        lock (Cache)
        {
            if (Cache.TryGetValue(ext, out ImageSource? known)) return known;
        }
        ImageSource? made = null;
        try
        {
            var info = new SHFILEINFO();
            uint attr = isFolder ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
            string probe = isFolder ? "folder" : "file" + (ext == "." ? string.Empty : ext);
            SHGetFileInfo(probe, attr, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);
            if (info.hIcon != IntPtr.Zero)
            {
                try
                {
                    BitmapSource bmp = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bmp.Freeze();
                    made = bmp;
                }
                finally { DestroyIcon(info.hIcon); }
            }
        }
        catch (Exception) { made = null; }
        lock (Cache) Cache[ext] = made;
        return made;
    }
}

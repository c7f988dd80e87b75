using System.Runtime.InteropServices;

namespace DradeRa.App;

/// <summary>
/// 파일을 지우지 않고 휴지통으로 보냅니다(되살릴 수 있게) — 윈도 셸의 지우기를 「되돌리기 허용」으로 부르고,
/// 묻는 창과 진행 창은 띄우지 않습니다. 이미 없는 파일은 따로 셉니다.
/// </summary>
internal static class RecycleBin
{
    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x4;
    private const ushort FOF_NOCONFIRMATION = 0x10;
    private const ushort FOF_ALLOWUNDO = 0x40;
    private const ushort FOF_NOERRORUI = 0x400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    public static RecycleResult Send(List<string> paths)
    {
        var result = new RecycleResult();
        var present = new List<string>();
        foreach (string path in paths)
        {
            if (File.Exists(path) || Directory.Exists(path)) present.Add(Path.GetFullPath(path));
            else result.Missing.Add(path);
        }
        if (present.Count == 0) return result;

        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // 이름들을 \0 으로 잇고 끝에 \0 을 하나 더 둡니다(마샬러가 마지막 \0 을 붙입니다).
            pFrom = string.Join('\0', present) + '\0',
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };
        int code;
        try { code = SHFileOperation(ref op); }
        catch (Exception ex) { result.Error = ex.Message; return result; }

        foreach (string path in present)
            if (!File.Exists(path) && !Directory.Exists(path)) result.Moved++;
        if (code != 0)
            result.Error = "휴지통으로 보내지 못했습니다 (셸 오류 0x" + code.ToString("X", System.Globalization.CultureInfo.InvariantCulture) + ")";
        else if (op.fAnyOperationsAborted)
            result.Error = "보내다가 그만두었습니다";
        return result;
    }
}

/*
 * Switches console output to UTF-8 without a BOM and, on Windows, restores the earlier code page
 * at process exit.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace DradeRa.Core.Io;

// 콘솔 출력을 UTF-8로 맞추고, 끝날 때 원래 코드 페이지로 되돌린다.
public static class ConsoleUtf8
{
    [DllImport("kernel32.dll")] private static extern int GetConsoleOutputCP();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetConsoleOutputCP(int codePage);

    public static void Apply()
    {
        try
        {
            var before = OperatingSystem.IsWindows() ? GetConsoleOutputCP() : 0;
            Console.OutputEncoding = new UTF8Encoding(false);
            // 65001 is the UTF-8 code page, so nothing needs restoring then. Off Windows, before
            // stays 0.
            if (before != 0 && before != 65001)
                AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Console.Out.Flush(); SetConsoleOutputCP(before); } catch { } };
        }
        catch { }
        try
        {
            // Replaces Console.Out with an auto-flushing UTF-8 writer; any failure is ignored.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        }
        catch { }
    }
}

/*
 * Chooses how an existing path may be replaced: Fresh when nothing is there, MoveOver when write
 * and delete access can both be taken, and InPlace otherwise. Each failed write open throws, so
 * callers get an exception instead of a result.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace DradeRa.Core.Ops;

internal static class OverwriteProbe
{
    internal static OverwriteWay Ask(string finalPath)
    {
        bool there = File.Exists(finalPath) || Directory.Exists(finalPath);
        if (!there)
        {
            return OverwriteWay.Fresh;
        }

        // Throws if the path can't be opened for writing at all; the handle closes at once.
        using (new FileStream(finalPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
        {
        }

        if (CanTakeDelete(finalPath))
        {
            return OverwriteWay.MoveOver;
        }

        // Reached only when delete access failed; sharing only reads makes this throw while
        // another writer holds the file.
        using (new FileStream(finalPath, FileMode.Open, FileAccess.Write, FileShare.Read))
        {
        }

        return OverwriteWay.InPlace;
    }

    private static bool CanTakeDelete(string finalPath)
    {
        // Off Windows the delete check is skipped and MoveOver is chosen.
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            using SafeFileHandle handle = CreateFileW(
                LongForm(finalPath),
                DeleteAccess,
                ShareAll,
                IntPtr.Zero,
                OpenExisting,
                AttributeNormal,
                IntPtr.Zero);
            // CreateFileW reports failure through an invalid handle rather than an exception.
            return !handle.IsInvalid;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException
            or System.Security.SecurityException)
        {
            return true;
        }
    }

    private static string LongForm(string path)
    {
        string full = Path.GetFullPath(path);
        if (full.StartsWith("\\\\?\\", StringComparison.Ordinal)
            || full.StartsWith("\\\\.\\", StringComparison.Ordinal))
        {
            return full;
        }

        if (full.StartsWith("\\\\", StringComparison.Ordinal))
        {
            // For example, \\server\share\a becomes \\?\UNC\server\share\a.
            return "\\\\?\\UNC\\" + full.Substring(2);
        }

        return "\\\\?\\" + full;
    }

    private const uint DeleteAccess = 0x00010000;
    private const uint ShareAll = 0x7;
    private const uint OpenExisting = 3;
    private const uint AttributeNormal = 0x80;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string name,
        uint access,
        uint share,
        IntPtr security,
        uint disposition,
        uint flags,
        IntPtr template);
}

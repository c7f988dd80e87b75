/*
 * Gives the default mode for a tar header, one constant for directories and another for files,
 * chosen by a flag.
 */
namespace DradeRa.Core.Formats.Tar;

public static class TarModes
{
    public const int Directory = 0x1ED;
    public const int File = 0x1A4;

    public static int DefaultFor(bool isDirectory) => isDirectory ? Directory : File;
}

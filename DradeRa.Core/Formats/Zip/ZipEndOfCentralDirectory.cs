/*
 * Plain mutable holder for values read from a ZIP end-of-central-directory record, with counts and
 * offsets widened to 64 bits and a flag for the Zip64 form.
 */
using System;
using DradeRa.Core.Io;

namespace DradeRa.Core.Formats.Zip;

public sealed class ZipEndOfCentralDirectory
{
    public long EocdOffset { get; set; }
    public uint ThisDisk { get; set; }
    public uint CentralDirectoryDisk { get; set; }
    public ulong EntriesOnThisDisk { get; set; }
    public ulong TotalEntries { get; set; }
    public ulong CentralDirectorySize { get; set; }
    public ulong CentralDirectoryOffset { get; set; }
    public bool IsZip64 { get; set; }
    /// <summary>
    /// Starts as an empty array, so a record with no comment has no null here unless a caller
    /// assigns one.
    /// </summary>
    public byte[] Comment { get; set; } = Array.Empty<byte>();
}

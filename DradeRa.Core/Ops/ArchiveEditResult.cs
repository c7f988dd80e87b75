using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Alz;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Formats.Tar;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Formats.Zstd;
using DradeRa.Core.Io;
using DradeRa.Core.Safety;
using DradeRa.Core.Text;
using System.Collections.Generic;

namespace DradeRa.Core.Ops;

/// <summary>What one Remove/Rename/Replace/Add job produced: how many entries it wrote, what the
/// user still needs to be shown, and — when the save cannot proceed at all — why.</summary>
public sealed class ArchiveEditResult
{
    public int Written { get; set; }
    public List<ExtractFailure> Failures { get; set; } = new();
    public List<string> Missing { get; set; } = new();
    /// <summary>Notes about a save that completed.</summary>
    public List<string> Notices { get; set; } = new();
    /// <summary>Replace/Add into an encrypted container whose new bytes would sit in it unencrypted.</summary>
    public List<string> PlainInEncrypted { get; set; } = new();
    public List<string> NotFound { get; set; } = new();
    public List<string> Adjusted { get; set; } = new();
    public string? Error { get; set; }
    public bool HandedToSevenZip { get; set; }
    public int Removed { get; set; }
    public int Renamed { get; set; }
    public int Replaced { get; set; }
    public int Added { get; set; }
    public bool NothingChanged { get; set; }
}

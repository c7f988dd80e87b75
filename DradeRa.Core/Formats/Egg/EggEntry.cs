/*
 * Mutable data holders for an archive entry and its blocks, with no behavior; each entry keeps its
 * own sizes and offset plus a list of blocks.
 */
using System.Collections.Generic;

namespace DradeRa.Core.Formats.Egg;

public sealed class EggBlock {
  public int Method { get; set; }
  public int DataOffset { get; set; }
  public long CompressedSize { get; set; }
  public long Size { get; set; }
  public uint Crc { get; set; }
}

public sealed class EggEntry {
  public string Name { get; set; } = string.Empty;
  public bool IsDirectory { get; set; }
  public long Size { get; set; }
  public long CompressedSize { get; set; }
  public int Method { get; set; }
  public int DataOffset { get; set; }
  /// <summary>
  /// Get-only and created empty, so it is never null and callers add blocks rather than replace it.
  /// </summary>
  public List<EggBlock> Blocks { get; } = new();
  public bool IsEncrypted { get; set; }
}

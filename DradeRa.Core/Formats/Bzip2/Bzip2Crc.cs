using DradeRa.Core.Hashing;

namespace DradeRa.Core.Formats.Bzip2;

/// <summary>
/// CRC-32 in bzip2's variant, computed over a slice of a byte array.
/// </summary>
internal static class Bzip2Crc
{
    /// <summary>
    /// AsSpan throws when offset and count fall outside data.
    /// </summary>
    public static uint Compute(byte[] data, int offset, int count)
        => Crc32Bzip2.Compute(data.AsSpan(offset, count));
}

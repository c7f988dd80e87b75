using System;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// LZMA2로 누르고 .xz 컨테이너로 감싼다.
/// </summary>
public static class XzEncoder
{
    /// <summary>입력을 LZMA2로 눌러 .xz 바이트로 돌려준다.</summary>
    public static byte[] Encode(byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        // The dictionary byte must agree with the 16MiB distance limit the LZMA2 encoder uses.
        return XzContainer.Wrap(Lzma2Encoder.Encode(data), data, Lzma2Encoder.DictSizeByte);
    }
}

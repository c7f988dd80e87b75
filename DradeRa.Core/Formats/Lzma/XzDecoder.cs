using System;
using System.IO;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// .xz 파일을 알아보고 통째로 푼다. 푸는 일은 <see cref="XzReadStream"/>이 맡는다.
/// </summary>
public static class XzDecoder
{
    /// <summary>흐름 머리 표식(FD 37 7A 58 5A 00)으로 시작하는지.</summary>
    public static bool LooksLikeXz(byte[] data)
        => data != null && data.Length >= 6 && data.AsSpan(0, 6).SequenceEqual(XzContainer.HeaderMagic);

    /// <summary>.xz 바이트를 풀어 돌려준다.</summary>
    public static byte[] Decode(byte[] data)
    {
        using var xz = new XzReadStream(data);
        var output = new MemoryStream();
        xz.CopyTo(output);
        return output.ToArray();
    }
}

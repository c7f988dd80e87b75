/*
 * Computes Adler-32: a sums the bytes starting from 1, b sums every a, both mod 65521, and the
 * result is b in the high half and a in the low half.
 */
namespace DradeRa.Core.Hashing;

/// <summary>
/// zlib(RFC 1950)의 Adler-32 체크섬입니다.
/// </summary>
public static class Adler32
{
    private const uint Base = 65521;

    public static uint Compute(ReadOnlySpan<byte> data)
    {
        uint a = 1, b = 0;
        for (int i = 0; i < data.Length; i++)
        {
            a = (a + data[i]) % Base;
            b = (b + a) % Base;
        }
        return (b << 16) | a;
    }
}

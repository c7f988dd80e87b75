namespace DradeRa.Core.Formats.Zip.Ppmd;

/// <summary>
/// ZIP 에 실린 PPMd 자료(방식 98) 하나를 푼다.
///
/// 자료는 다음 두 바이트로 시작한다 — 한 16비트 값을 두 바이트로 나눈 것:
///   비트 0..3   차수 - 1            (2..16)
///   비트 4..11  메모리 상자 - 1     (1..256MB)
///   비트 12..13 되살리기(restore) 방식
/// 낮은 바이트가 앞에 온다.
/// </summary>
internal static class PpmdZipDecoder
{
    /// <summary>
    /// 들일 수 있는 최대 메모리. 압축파일에 적힌 값을 그대로 할당하지 않는다.
    /// </summary>
    private const uint MaxMemoryBytes = 256u << 20;

    /// <summary>
    /// 이 자료를 풀 수 있는지 — 얼리기(freeze) 모드는 아직 지원하지 않는다.
    /// 안 풀릴 때의 이유도 돌려준다.
    /// </summary>
    internal static bool CanDecode(byte[] raw, out string reason)
    {
        if (raw == null || raw.Length < 2)
        {
            reason = "PPMd 자료가 두 바이트도 안 됩니다";
            return false;
        }

        // The two property bytes are little-endian.
        int properties = raw[0] | (raw[1] << 8);
        int order = (properties & 0x0F) + 1;
        int restore = properties >> 12;
        // A low nibble of 0 gives order 1, which is below the minimum of 2.
        if (order < 2)
        {
            reason = "PPMd 머리값의 차수가 잘못됐습니다";
            return false;
        }

        if (restore > 2)
        {
            reason = "PPMd 머리값의 되살리기 방식이 잘못됐습니다";
            return false;
        }

        if (restore == 2)
        {
            reason = "얼리기(freeze) 방식으로 눌린 PPMd 는 아직 풀지 못합니다";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// <paramref name="raw"/> 를 풀어 <paramref name="expectedSize"/> 바이트를 돌려준다.
    /// 자료가 그만큼 만들어지지 않거나 끝이 온전하지 않으면 예외다.
    /// </summary>
    internal static byte[] Decode(byte[] raw, long expectedSize)
    {
        if (!CanDecode(raw, out string reason))
        {
            throw new NotSupportedException(reason);
        }

        // The output is a single byte array, so it is limited to int.MaxValue bytes.
        if (expectedSize < 0 || expectedSize > int.MaxValue)
        {
            throw new NotSupportedException("PPMd 로 눌린 항목이 너무 큽니다");
        }

        int properties = raw[0] | (raw[1] << 8);
        uint allocSize = (uint)((properties & 0x0F) + 1);
        uint maxOrder = (uint)(((properties >> 4) & 0xFF) + 1);
        uint restore = (uint)(properties >> 12);
        // The largest field value, 256, gives 256 << 20 bytes, which equals MaxMemoryBytes.
        uint allocBytes = maxOrder << 20;
        if (allocBytes > MaxMemoryBytes)
        {
            throw new NotSupportedException("PPMd 가 요구하는 메모리가 너무 큽니다");
        }

        // Compressed data starts after the two property bytes.
        var inStream = new PpmdBytesIn(raw, 2);
        var ppmd = new Ppmd8();
        ppmd.InStream = inStream;
        ppmd.Construct();
        ppmd.Alloc(allocBytes);
        if (!ppmd.InitRangeDec())
        {
            throw new InvalidOperationException("PPMd 자료가 끊겼습니다");
        }

        ppmd.Init(allocSize, restore);

        var output = new byte[(int)expectedSize];
        int pos = 0;
        while (pos < output.Length)
        {
            int symbol = ppmd.DecodeSymbol();
            // Overrun is checked before the symbol because padding zeros can still decode to a
            // plausible byte.
            if (inStream.Overrun)
            {
                throw new InvalidOperationException("PPMd 자료가 끊겼습니다");
            }

            if (symbol < 0)
            {
                throw new InvalidOperationException("PPMd 자료가 적힌 크기보다 짧습니다");
            }

            output[pos++] = (byte)symbol;
        }

        // 끝 표시와 범위 복호기의 마무리까지 본다.
        int end = ppmd.DecodeSymbol();
        // Exactly expectedSize symbols must come before the end marker; any extra data fails here.
        if (inStream.Overrun || end != -1 || !ppmd.RangeDecIsFinishedOK())
        {
            throw new InvalidOperationException("PPMd 자료의 끝이 온전하지 않습니다");
        }

        return output;
    }
}

namespace DradeRa.Core.Formats.Zip.Ppmd;

/// <summary>
/// PPMd 가 읽어 갈 바이트들.
/// </summary>
internal sealed class PpmdBytesIn : IPpmdByteIn
{
    private readonly byte[] _data;
    private int _pos;

    public PpmdBytesIn(byte[] data, int start)
    {
        _data = data;
        _pos = start;
    }

    /// <summary>
    /// 끝에서 바이트를 더 달라고 했는지. 끝난 뒤 달라고 하는 건 잘림이다.
    /// </summary>
    public bool Overrun { get; private set; }

    public int Position => _pos;

    /// <summary>
    /// Past the end this returns 0 instead of throwing, so the caller must check Overrun after
    /// decoding.
    /// </summary>
    public byte ReadByte()
    {
        if (_pos >= _data.Length)
        {
            Overrun = true;
            return 0;
        }

        return _data[_pos++];
    }
}

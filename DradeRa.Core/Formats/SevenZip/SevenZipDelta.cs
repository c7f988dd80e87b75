namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// Delta 거름기를 되돌린다: 바이트마다 거리만큼 앞의 풀린 바이트를 더한다. 7-Zip 은 WAV 같은 소리 자료에 스스로 이것을 건다.
/// <see cref="SevenZipFilterReadStream"/> 의 한 걸음으로 쓰며, 앞선 256바이트를 걸음 사이에 들고 간다.
/// </summary>
internal sealed class SevenZipDelta
{
    private readonly byte[] _history = new byte[256];
    private readonly int _distance;
    private int _at;

    /// <param name="props">속성 바이트 하나: 거리 - 1.</param>
    public SevenZipDelta(byte[] props)
    {
        if (props.Length != 1) throw new InvalidDataException("7z 의 Delta 속성이 이상합니다");
        _distance = props[0] + 1;
    }

    public int Decode(byte[] data, int offset, int size)
    {
        for (int i = offset; i < offset + size; i++)
        {
            data[i] += _history[(_at - _distance) & 0xFF];
            _history[_at++ & 0xFF] = data[i];
        }
        return size;
    }
}

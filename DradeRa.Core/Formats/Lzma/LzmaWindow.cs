using System;
using System.IO;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// LZMA가 풀어 적는 창. 풀린 바이트가 <see cref="Buffer"/> 앞에서부터 쌓이고, 일치는 이 안을 거슬러 베낀다.
/// 통째로 풀 때는 창이 곧 결과이고, 흘려 읽을 때는 읽어 간 앞부분을 사전 크기만 남기고 버린다.
/// </summary>
public sealed class LzmaWindow
{
    // 사전이 시작된 자리(버퍼 기준). 앞부분을 버리면 음수가 되어, 사전 시작부터 센 위치를 그대로 준다.
    private long _start;

    public LzmaWindow(int capacity)
    {
        Buffer = new byte[Math.Max(16, capacity)];
    }

    public byte[] Buffer { get; private set; }

    /// <summary>다음 바이트가 적힐 자리.</summary>
    public int Position { get; set; }

    /// <summary>사전 시작부터 센 현재 위치(위치 상태와 리터럴 문맥에 쓴다).</summary>
    internal long SinceReset => Position - _start;

    /// <summary>일치가 거슬러 갈 수 있는 바이트 수.</summary>
    internal int Available => Position - (int)Math.Max(_start, 0);

    /// <summary>
    /// 버퍼가 <paramref name="end"/>까지 담을 수 있게 늘린다. 늘릴 때는 앞의 <paramref name="keep"/>바이트를 옮겨 담는다.
    /// </summary>
    public void EnsureRoom(long end, long keep)
    {
        if (end <= Buffer.Length) return;
        if (end > Array.MaxLength) throw new InvalidDataException("풀린 자료가 너무 커서 메모리에 담지 못합니다");
        var grown = new byte[Math.Max(end, Math.Min(Array.MaxLength, (long)Buffer.Length * 2))];
        System.Buffer.BlockCopy(Buffer, 0, grown, 0, (int)keep);
        Buffer = grown;
    }

    /// <summary>사전을 비운다. 이 뒤의 일치는 지금 자리 앞을 가리킬 수 없다.</summary>
    public void ResetDictionary() => _start = Position;

    /// <summary>지금까지 풀린 바이트.</summary>
    public byte[] ToArray() => Buffer.AsSpan(0, Position).ToArray();

    /// <summary>
    /// 앞부분을 버리고 끝의 <paramref name="keep"/>바이트만 버퍼 머리로 옮긴다. 흘려 읽는 쪽이 다 읽어 간 뒤에 부른다.
    /// </summary>
    internal void Slide(int keep)
    {
        int drop = Position - keep;
        if (drop <= 0) return;
        System.Buffer.BlockCopy(Buffer, drop, Buffer, 0, keep);
        Position = keep;
        _start -= drop;
    }
}

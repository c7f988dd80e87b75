using System;

namespace DradeRa.Core.Formats.Bzip2;

// bzip2 스트림은 앞에서부터 한 비트씩 씁니다.
public sealed class Bzip2BitWriter
{
    byte[] _bytes;
    int _count;
    ulong _acc;
    int _accBits;
    long _bitCount;

    // 작게 시작해 차면 두 배씩 늘립니다.
    public Bzip2BitWriter()
    {
        _bytes = new byte[4096];
        _count = 0;
        _acc = 0;
        _accBits = 0;
        _bitCount = 0;
    }

    // 지금까지 쓴 비트 수
    public long BitCount => _bitCount;

    public void WriteBit(int bit) => WriteBits(bit != 0 ? 1 : 0, 1);

    public void WriteBits(int value, int count)
    {
        if (count < 0 || count > 32) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 0) return;
        // Going through uint keeps the low bits of a negative value.
        ulong v = unchecked((uint)value);
        if (count < 32) v &= (1UL << count) - 1;
        // At most 7 bits are pending beforehand, so up to 39 bits fit in the 64-bit accumulator.
        _acc = (_acc << count) | v;
        _accBits += count;
        _bitCount += count;
        while (_accBits >= 8)
        {
            _accBits -= 8;
            if (_count == _bytes.Length) Reserve(_count + 1L);
            // Writes the oldest 8 of the pending bits.
            _bytes[_count++] = (byte)(_acc >> _accBits);
        }
    }

    public void WriteUInt32(uint value)
    {
        WriteBits((int)(value >> 16), 16);
        WriteBits((int)(value & 0xFFFF), 16);
    }

    // 다른 쓰개의 비트를 뒤에 붙입니다. 바이트 경계에 있으면 통째로 복사하고,
    // 아니면 바이트씩 비트로 씁니다.
    public void Append(Bzip2BitWriter other)
    {
        if (other == null) throw new ArgumentNullException(nameof(other));
        if (_accBits == 0)
        {
            Reserve((long)_count + other._count);
            Array.Copy(other._bytes, 0, _bytes, _count, other._count);
            _count += other._count;
            // Whole bytes only. The other's pending bits are added by WriteBits below, which
            // counts them itself.
            _bitCount += (long)other._count * 8;
        }
        else
        {
            for (int i = 0; i < other._count; i++) WriteBits(other._bytes[i], 8);
        }
        if (other._accBits > 0) WriteBits((int)(other._acc & ((1UL << other._accBits) - 1)), other._accBits);
    }

    // 모자라면 늘립니다.
    void Reserve(long need)
    {
        if (need > _bytes.Length)
            Array.Resize(ref _bytes, NextCapacity(_bytes.Length, need));
    }

    // 필요한 만큼 두 배씩 늘린 크기를 셉니다(Array.MaxLength 를 넘지 않습니다).
    internal static int NextCapacity(int current, long need)
    {
        if (need > Array.MaxLength) throw new System.IO.IOException("bzip2 로 누른 것이 2GB 를 넘어 한 번에 담을 수 없습니다");
        // Doubling a long from at least 16 cannot overflow before the cap. Current 4096 needing
        // 4097 gives 8192.
        long cap = Math.Max(current, 16);
        while (cap < need) cap *= 2;
        return (int)Math.Min(cap, Array.MaxLength);
    }

    // 모인 비트를 바이트로 돌려줍니다. 끝의 못 찬 바이트는 뒤를 0 으로 채웁니다.
    public byte[] ToArray()
    {
        if (_accBits == 0)
        {
            var exact = new byte[_count];
            Array.Copy(_bytes, exact, _count);
            return exact;
        }
        var all = new byte[_count + 1];
        Array.Copy(_bytes, all, _count);
        // Pending bits go to the top of the last byte, so 3 bits 101 become 10100000.
        all[_count] = (byte)((_acc << (8 - _accBits)) & 0xFF);
        return all;
    }
}

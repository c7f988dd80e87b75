namespace DradeRa.Core.Formats.Zip;

/// <summary><see cref="ParallelPacker"/>에 맡길 항목 하나: 내용과 쓰려는 방식(0 저장, 8 deflate).</summary>
public sealed class PackJob
{
    public byte[] Content { get; init; } = Array.Empty<byte>();
    public ushort Method { get; init; }
}

namespace DradeRa.Core.Formats.Zip.Ppmd;

/// <summary>
/// PPMd 범위 복호기가 바이트를 하나씩 받아 가는 곳.
/// </summary>
internal interface IPpmdByteIn
{
    byte ReadByte();
}

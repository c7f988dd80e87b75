namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 7z 머리에 적히는 속성 번호(7zFormat.txt 의 kEnd, kHeader …).
/// </summary>
public static class SevenZipIds
{
    public const byte End = 0x00;
    public const byte Header = 0x01;
    public const byte ArchiveProperties = 0x02;
    public const byte AdditionalStreamsInfo = 0x03;
    public const byte MainStreamsInfo = 0x04;
    public const byte FilesInfo = 0x05;
    public const byte PackInfo = 0x06;
    public const byte UnpackInfo = 0x07;
    public const byte SubStreamsInfo = 0x08;
    public const byte Size = 0x09;
    public const byte CRC = 0x0A;
    public const byte Folder = 0x0B;
    public const byte CodersUnpackSize = 0x0C;
    public const byte NumUnpackStream = 0x0D;
    public const byte EmptyStream = 0x0E;
    public const byte EmptyFile = 0x0F;
    public const byte Anti = 0x10;
    public const byte Name = 0x11;
    public const byte MTime = 0x14;
    public const byte WinAttrib = 0x15;

    /// <summary>머리를 눌러(또는 암호를 걸어) 묶음 하나로 담았다는 표시. 뒤에 그 묶음의 흐름 정보가 온다.</summary>
    public const byte EncodedHeader = 0x17;
    public const byte DummyProp = 0x19;
}

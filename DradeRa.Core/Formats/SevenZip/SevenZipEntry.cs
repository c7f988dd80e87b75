namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 7z 항목 하나. 자료가 있으면 어느 묶음의 몇 번째 자료인지(<see cref="FolderIndex"/>, <see cref="IndexInFolder"/>)를 든다.
/// </summary>
public sealed class SevenZipEntry
{
    public string Name { get; set; } = string.Empty;

    public ulong Size { get; set; }

    public uint Crc { get; set; }

    public bool HasCrc { get; set; }

    /// <summary>자료 흐름이 있는가. 폴더, 빈 파일, 지움 표시 항목은 없다.</summary>
    public bool HasStream { get; set; }

    public bool IsDirectory { get; set; }

    /// <summary>지움 표시 항목(갱신 보관고에서 지운 것을 적은 것).</summary>
    public bool IsAnti { get; set; }

    /// <summary>Win32 FILE_ATTRIBUTE_* 속성.</summary>
    public uint Attributes { get; set; }

    /// <summary>고친 때(UTC).</summary>
    public DateTime? Modified { get; set; }

    /// <summary>자료가 든 묶음의 번호. 자료가 없으면 -1.</summary>
    public int FolderIndex { get; set; } = -1;

    public int IndexInFolder { get; set; }
}

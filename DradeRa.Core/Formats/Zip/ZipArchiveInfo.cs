using DradeRa.Core.Text;

namespace DradeRa.Core.Formats.Zip;

/// <summary>ZIP 목록에 적힌 한 항목의 보기용 정보입니다 — 이름은 보기용으로 풀어 낸 것입니다.</summary>
/// <remarks>
/// 한 항목이란 묶음 안에 적혀 있는 것 하나를 뜻합니다 — 폴더 표시(끝이 <c>/</c>)도 항목입니다.
/// </remarks>
public sealed class ZipEntryInfo
{
    /// <summary>폴더 표시(항목 이름 끝의 <c>/</c>)인지.</summary>
    public bool IsDirectory { get; set; }

    /// <summary>압축된 크기(바이트).</summary>
    public ulong CompressedSize { get; set; }

    /// <summary>풀었을 때의 크기(바이트).</summary>
    public ulong UncompressedSize { get; set; }

    /// <summary>항목에 적힌 CRC-32.</summary>
    public uint Crc32 { get; set; }

    /// <summary>압축 방식 코드(0=담기만 함, 8=Deflate, 9=Deflate64, 12=BZIP2, 14=LZMA, 93=Zstandard, 95=XZ, 97=WavPack, 98=PPMd, …).</summary>
    public ushort Method { get; set; }

    /// <summary>DOS 시간에서 옮긴 값.</summary>
    public DateTime LastModified { get; set; }

    /// <summary>암호가 걸린 것인지 — 플래그 비트로만 짐작합니다.</summary>
    public bool IsEncrypted { get; set; }

    /// <summary>항목 머리가 놓인 자리(바이트).</summary>
    public ulong LocalHeaderOffset { get; set; }

    /// <summary>적힌 크기가 파일과 맞지 않아 보이는지.</summary>
    public bool SizeLooksWrong { get; set; }

    /// <summary>보기용으로 풀어 낸 항목 이름.</summary>
    public string Name { get; set; } = string.Empty;
}

/// <summary>ZIP 목록을 읽어 모은 압축파일 정보입니다.</summary>
public sealed class ZipArchiveInfo
{
    /// <summary>ZIP64 로 적힌 압축파일인지.</summary>
    public bool IsZip64 { get; set; }

    /// <summary>목록에 적힌 순서대로의 항목.</summary>
    public List<ZipEntryInfo> Entries { get; set; } = new List<ZipEntryInfo>();

    /// <summary>항목 이름을 푸는 데 쓴 코드 페이지 판단.</summary>
    public CodePageDecision Encoding { get; set; } = new CodePageDecision();

    /// <summary>압축파일 주석(바이트 그대로).</summary>
    public byte[] Comment { get; set; } = Array.Empty<byte>();
}

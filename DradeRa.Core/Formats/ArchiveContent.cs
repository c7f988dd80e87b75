namespace DradeRa.Core.Formats;

/// <summary>
/// 머리 바이트로 본 내용의 형식. 두 판의 호출부가 몇 갈래를 다르게 쓰므로
/// 뒤의 이름들은 앞의 것과 같은 값입니다.
/// </summary>
public enum ArchiveContent
{
    /// <summary>우리가 아는 압축 형식의 머리가 아닙니다.</summary>
    Unknown,

    /// <summary>빈 파일입니다.</summary>
    EmptyFile,

    /// <summary>ZIP 껍질(ZIP·CBZ·EPUB·DOCX 따위).</summary>
    Zip,
    SevenZip,
    Rar,
    Alzip,
    EggFormat,
    Tar,
    Gzip,
    Bzip2,
    Xz,
    Zstd,

    ZipFamily = Zip,
    SevenZ = SevenZip,
    GZip = Gzip,
    BZip2 = Bzip2,
    XZ = Xz,
    ZStd = Zstd,
}

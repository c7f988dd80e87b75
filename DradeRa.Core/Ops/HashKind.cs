namespace DradeRa.Core.Ops;

/// <summary>파일 지문의 종류.</summary>
public enum HashKind
{
    Crc32,
    Md5,
    Sha1,
    Sha256,
}

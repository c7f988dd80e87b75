namespace DradeRa.Core.Formats.Tar;

/// <summary>
/// tar 머리말의 종류 칸(typeflag). 두 세대의 호출이 다른 이름을 써서 뒤 이름은 같은 값의 별칭이다
/// (Normal·RegularNul = File, SymbolicLink = SymLink, SparseFile = GnuSparse, VolumeHeader = VolumeLabel, Unknown = Other).
/// </summary>
public enum TarEntryType
{
    File,
    Directory,
    HardLink,
    SymLink,
    CharDevice,
    BlockDevice,
    Fifo,
    LongName,
    LongLink,
    PaxHeader,
    GnuSparse,
    VolumeLabel,
    Other,

    Normal = File,
    RegularNul = File,
    SymbolicLink = SymLink,
    SparseFile = GnuSparse,
    VolumeHeader = VolumeLabel,
    Unknown = Other
}

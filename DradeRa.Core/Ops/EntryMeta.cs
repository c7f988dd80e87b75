namespace DradeRa.Core.Ops;

/// <summary>푼 파일·폴더에 되살릴 항목의 표시 — 고친 때(UTC)와 파일 속성.</summary>
public sealed class EntryMeta
{
    public EntryMeta(DateTime? modifiedUtc, FileAttributes attributes)
    {
        ModifiedUtc = modifiedUtc;
        Attributes = attributes;
    }

    public DateTime? ModifiedUtc { get; }

    public FileAttributes Attributes { get; }
}

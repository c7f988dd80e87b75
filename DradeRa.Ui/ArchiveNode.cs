namespace DradeRa.Ui;

/// <summary>압축파일 목록을 폴더대로 엮은 나무의 마디 하나 — 폴더이거나 파일입니다.</summary>
public sealed class ArchiveNode
{
    /// <summary>마디의 이름(경로의 마지막 조각). 뿌리는 빈 이름.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>이 마디가 가리키는 목록의 줄. 목록에 따로 없는 폴더와 뿌리는 null.</summary>
    public ArchiveEntryInput? Entry { get; set; }

    public bool IsDirectory { get; set; } = true;

    public List<ArchiveNode> Children { get; } = new();
}

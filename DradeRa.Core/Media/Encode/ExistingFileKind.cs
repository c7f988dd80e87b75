namespace DradeRa.Core.Media.Encode;

/// <summary>낼 이름의 파일이 이미 있을 때. 저장된 설정은 번호 붙이기를 <c>Number</c> 로 적는다.</summary>
public enum ExistingFileKind
{
    Rename,
    Overwrite,
    Skip,
    Number = Rename,
}

namespace DradeRa.Core.Media.Encode;

/// <summary>미리 재 본 한 차례의 결과. 안 됐으면 Error 에 까닭을 적는다.</summary>
public sealed class PreflightResult
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
}

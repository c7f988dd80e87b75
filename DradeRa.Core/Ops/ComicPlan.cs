namespace DradeRa.Core.Ops;

/// <summary>묶을 그림 차례. 그림이 한 장도 없으면 Error 가 입력마다 무엇이 잘못됐는지를 적는다.</summary>
public sealed class ComicPlan
{
    public List<string> Pages { get; } = new();
    public string Error { get; set; } = string.Empty;
}

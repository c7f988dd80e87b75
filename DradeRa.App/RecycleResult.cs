namespace DradeRa.App;

/// <summary>휴지통으로 보낸 결과 — 보낸 수, 이미 없던 것, 못 보냈으면 그 까닭.</summary>
internal sealed class RecycleResult
{
    public bool Ok => Error.Length == 0;
    public string Error { get; set; } = string.Empty;
    public int Moved { get; set; }
    public List<string> Missing { get; } = new();
}

namespace DradeRa.Ui;

/// <summary>명령띠에 나눈 일 — 띠에 바로 놓을 것과 「더 보기」로 넘길 것.</summary>
public sealed class ActionSplit
{
    public List<string> Primary { get; } = new();
    public List<string> Overflow { get; } = new();
}

namespace DradeRa.Ui;

/// <summary>암호를 시험할 때 견주는 목록의 파일 하나 — 이름, 풀린 크기, 눌린 크기.</summary>
public sealed class ProbeFile(string name, long size, long packed)
{
    public string Name { get; } = name;
    public long Size { get; } = size;
    public long Packed { get; } = packed;
}

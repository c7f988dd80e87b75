namespace DradeRa.Core.Formats.Images;

/// <summary>JPEG 의 찍은 날짜 — 읽은 글(「2024:05:01 13:22:05」)과 그 칸들. 못 읽었으면 Ok 가 거짓이고 Error 에 까닭.</summary>
public sealed class ExifDateResult
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
    public string Raw { get; set; } = string.Empty;
    public int Year { get; set; }
    public int Month { get; set; }
    public int Day { get; set; }
    public int Hour { get; set; }
    public int Minute { get; set; }
    public int Second { get; set; }
}

namespace DradeRa.Core.Media.Encode;

/// <summary>ffmpeg 진행 줄 하나 — 몇 초까지 왔는지, 몇 배속인지, 초당 몇 장인지(모르면 0).</summary>
public struct EncodeTick
{
    public double Seconds { get; set; }
    public double Speed { get; set; }
    public double Fps { get; set; }
}

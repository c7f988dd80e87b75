namespace DradeRa.Core.Update;

/// <summary>알림표를 본 결과 — 새 판이 있는가와 그 알림표(못 봤으면 null).</summary>
public sealed class UpdateCheck
{
    public bool Available { get; set; }
    public UpdateManifest? Manifest { get; set; }
}

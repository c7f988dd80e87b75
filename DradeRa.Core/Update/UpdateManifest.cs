using System;
using System.Text.Json.Serialization;

namespace DradeRa.Core.Update;

/// <summary>
/// 럭스집 새 판이 나왔는지 알려 주는 알림표
/// </summary>
public sealed record UpdateManifest
{
    /// <summary>알림표에는 "v1.1.7" 꼴로 적힌다 — 앞의 v는 떼고 읽는다</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = "";

    /// <summary>설치 파일을 받을 자리</summary>
    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    /// <summary>설치 파일이 맞는지 검사하는 지문(SHA-256)</summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    /// <summary>새 판에서 달라진 점 — 여러 줄</summary>
    [JsonPropertyName("notes")]
    public string[] Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// This is 0 when missing from the manifest, and CheckSize then skips the length check.
    /// </summary>
    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }
}

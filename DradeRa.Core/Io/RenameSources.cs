using DradeRa.Core.Formats.Audio;

namespace DradeRa.Core.Io;

/// <summary>
/// 이름을 짓는 데 바깥에서 읽어 오는 것 — 찍은 날짜, 노래 정보, 그 이름의 파일이 있는지.
/// 비워 둔 것은 없는 것으로 본다.
/// </summary>
public sealed class RenameSources
{
    public Func<string, DateTime?>? TakenAt { get; set; }
    public Func<string, Id3Tags>? SongTags { get; set; }
    public Func<string, bool>? Exists { get; set; }
}

namespace DradeRa.Core.Formats.Audio;

/// <summary>
/// Title, artist, album, track number and year taken from an audio file's tags.
/// </summary>
public sealed class Id3Tags
{
    public string Title = "", Artist = "", Album = "", Track = "", Year = "";
    /// <summary>
    /// Track and Year alone do not make the tags count as present.
    /// </summary>
    public bool Any => Title.Length > 0 || Artist.Length > 0 || Album.Length > 0;
}

/*
 * Mutable holder for a list of names and one flag; callers fill both.
 */
namespace DradeRa.Core.Formats.Zip;

public sealed class ZipEditNotes
{
    public List<string> PlainInEncrypted { get; } = new();
    public bool HadEncrypted { get; set; }
}

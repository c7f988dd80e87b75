/*
 * Holds the outcome of an EPUB metadata edit: success flag, title, author and error text.
 */
namespace DradeRa.Core.Documents;

public sealed class EpubEditResult
{
    public bool Ok { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

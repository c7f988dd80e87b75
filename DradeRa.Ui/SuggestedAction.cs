using System.Diagnostics.CodeAnalysis;

namespace DradeRa.Ui;

/// <summary>
/// One row of the suggested-actions sidebar: an action id, its label, whether
/// it is the primary row and whether it can run now.
/// </summary>
public sealed class SuggestedAction
{
    /// <summary>
    /// Defaults to empty rather than null, so Icon and Shortcut always get a string. An empty id
    /// gets the neutral "FileText" glyph.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>The one row Enter picks — and the one wearing the standard blue; false on every other row.</summary>
    public bool Primary { get; set; }
    public bool Available { get; set; }

    /// <summary>
    /// The row's glyph name. The builder stays toolkit-free, so the name ships
    /// as data and the window resolves it.
    /// </summary>
    public string Icon => IconFor(Id);

    /// <summary>
    /// The shortcut hint for this row, for the ids whose shortcut is known
    /// under another command id.
    /// </summary>
    [SuppressMessage("Style", "IDE0066:Use switch expression",
        Justification = "Each arm only remaps the id before one shared lookup.")]
    public string Shortcut
    {
        get
        {
            // Remap a local copy so that reading Shortcut never changes Id, and Icon still looks
            // up the unmapped id.
            string id = Id;
            // Ids without an arm here go to the lookup unchanged.
            switch (id)
            {
                // Only "extract.here" borrows the general extract hint; "extract.folder" and
                // "extract.selected" are looked up under their own ids.
                case "extract.here": id = "archive.extract"; break;
                case "archive.open": id = "file.open"; break;
                case "archive.rename": id = "edit.rename"; break;
                // Remove shares the generic delete command's hint, so rebinding that command
                // changes this row too.
                case "archive.remove": id = "edit.delete"; break;
            }
            // One lookup serves both remapped and plain ids, so a new alias needs only a new arm
            // above.
            return ShortcutMap.HintFor(id);
        }

    }

    /// <summary>The row's glyph for one action id. Any other id falls back to
    /// a neutral page glyph.</summary>
    public static string IconFor(string id) => id switch
    {
        "extract.here" or "extract.folder" => "FolderDown",
        "extract.selected" => "FolderOpen",
        "archive.open" => "FolderOpen",
        "archive.create" => "Package",
        "archive.add" => "FilePlus",
        "archive.remove" => "Trash2",
        "archive.rename" => "Pencil",
        "archive.editentry" => "FileSearch",
        "archive.repair" => "Wrench",
        "archive.test" => "ShieldCheck",
        "archive.info" => "Info",
        "archive.to7z" or "archive.tozip" => "RefreshCw",

        "file.hash" => "Hash",
        "file.info" => "Info",
        "file.duplicates" => "Copy",
        "file.trashdupes" => "Trash2",
        "file.rename" => "Pencil",
        "file.renameundo" => "RotateCcw",
        "file.fixdate" => "Calendar",

        "image.jpg" or "image.png" or "image.webp" => "Image",
        "image.avif" => "Image",
        "image.resize" => "Crop",
        "image.shrink" => "Package",
        "image.rotate" => "RotateCw",
        "image.topdf" => "Layers",

        "pdf.pages" => "Layers",
        "pdf.merge" => "Layers",
        "pdf.compare" => "GitCompare",
        "pdf.split" => "Scissors",
        "pdf.info" => "FileSearch",
        "pdf.rotate" => "RotateCw",
        "pdf.reverse" => "RotateCw",
        "pdf.removelast" or "pdf.removefirst" => "Scissors",
        "pdf.toimage" => "Image",
        "pdf.images" => "Image",
        "pdf.pick" => "Scissors",
        "pdf.shrink" => "Package",
        "pdf.numbers" => "Hash",
        "pdf.mark" => "Layers",
        "pdf.redact" => "Scissors",

        "image.toepub" => "FileText",
        "epub.meta" => "FileText",
        "epub.cover" => "Image",
        "epub.replace" => "Pencil",
        "epub.tocbz" => "Image",

        "media.detail" => "Settings",
        "media.up" => "ArrowUp",
        "media.down" => "ArrowDown",

        "video.mp4" => "Film",
        "video.audio" => "Music",
        "video.frames" => "Image",
        "video.subtitle" => "Captions",
        "audio.convert" => "Music",
        "doc.totxt" => "FileText",
        "doc.topdf" => "FileText",

        _ => "FileText",
    };
}

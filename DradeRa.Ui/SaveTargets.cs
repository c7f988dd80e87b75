using System;
using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Zip;

namespace DradeRa.Ui;

/// <summary>
/// The save target rule: a picked target gets its extension appended when missing — never
/// stripped. Pure value logic — no file, no dialog.
/// </summary>
public static class SaveTargets
{
    /// <summary>A save the question refused — nothing was written.</summary>
    public const string CancelledSaid = "그만두었습니다. 아무것도 쓰지 않았습니다";

    /// <summary>
    /// The picked address with the target extension appended when missing. An empty pick stays
    /// empty. An empty <paramref name="extension"/> hands the pick back unchanged.
    /// </summary>
    public static string WithExtension(string? picked, string extension)
    {
        // A whitespace-only pick counts as empty, so no extension is ever appended to blanks.
        if (string.IsNullOrWhiteSpace(picked))
        {
            return string.Empty;
        }
        var ext = extension ?? string.Empty;
        // Compared case-insensitively: "Back.ZIP" with ".zip" is kept as picked, while "Back"
        // becomes "Back.zip".
        if (ext.Length == 0 || picked!.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
        {
            return picked!;
        }
        return picked + ext;
    }
}

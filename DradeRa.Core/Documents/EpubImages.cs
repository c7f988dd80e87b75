/*
 * Pulls the images a parsed EPUB actually uses out of its archive entries, which arrive as a
 * dictionary of paths to bytes. Read first has EpubReader validate the book and list its chapters
 * in reading order. It then takes the cover named by the OPF and every image that chapter markup
 * points to, resolving each link relative to the file that references it. All lookups go through
 * slash-normalized paths, and a shared set of taken paths keeps each image to one entry in
 * first-seen order. FindImageHrefs is a hand-written tag scanner, so chapter text need not be
 * well-formed XML, and ExtensionFor decides image type by signature bytes before the file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DradeRa.Core.Documents;

public static class EpubImages
{
    /// <summary>
    /// Returns Ok only when at least one picture was found, but Unreferenced is filled in whenever
    /// the book itself could be read.
    /// </summary>
    public static EpubImageResult Read(IReadOnlyDictionary<string, byte[]> entries)
    {
        var result = new EpubImageResult();

        if (entries == null || entries.Count == 0)
        {
            result.Ok = false;
            result.Error = "빈 파일입니다";
            return result;
        }

        if (!EpubReader.LooksLikeEpub(entries))
        {
            result.Ok = false;
            result.Error = "EPUB 이 아닙니다";
            return result;
        }

        var book = EpubReader.Read(entries);
        if (!book.Ok)
        {
            result.Ok = false;
            result.Error = book.Error;
            return result;
        }

        // Maps each slash-normalized path back to its original key and bytes; if two keys
        // normalize to the same path, the one enumerated later wins.
        var normalizedMap = new Dictionary<string, (string key, byte[] data)>(StringComparer.Ordinal);
        foreach (var kv in entries)
        {
            var norm = kv.Key.Replace('\\', '/');
            normalizedMap[norm] = (kv.Key, kv.Value);
        }

        // Holds the normalized paths already emitted as pictures; it removes duplicates across the
        // cover and all chapters, and later decides what counts as unreferenced.
        var referenced = new HashSet<string>(StringComparer.Ordinal);

        // The OPF key is found through container.xml independently of EpubReader.Read, because it
        // is needed both to read the cover href and as the base for resolving it.
        string opfKey = FindOpfKey(entries);
        if (opfKey != null && normalizedMap.TryGetValue(opfKey.Replace('\\', '/'), out var opfEntry))
        {
            string coverHref = null;
            // A failure while reading the cover href is swallowed, so a book without a usable
            // cover still yields its chapter images.
            try
            {
                coverHref = EpubCover.ReadCoverHref(Encoding.UTF8.GetString(opfEntry.data));
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(coverHref))
            {
                // The cover href is relative to the OPF file, so JoinPath drops the OPF file name,
                // e.g. OEBPS/content.opf with images/cover.jpg gives OEBPS/images/cover.jpg.
                string coverPath = EpubReader.JoinPath(opfKey.Replace('\\', '/'), coverHref).Replace('\\', '/');
                if (normalizedMap.TryGetValue(coverPath, out var coverEntry))
                {
                    string ext = ExtensionFor(coverEntry.key, coverEntry.data);
                    if (ext != "")
                    {
                        // The cover goes first with an empty FromChapter, which marks it as coming
                        // from the OPF rather than from a chapter.
                        result.Pictures.Add(new EpubPicture
                        {
                            EntryKey = coverEntry.key,
                            Extension = ext,
                            Data = coverEntry.data,
                            FromChapter = ""
                        });
                        referenced.Add(coverPath);
                    }
                }
            }
        }

        // ChapterPaths holds original archive keys in spine order, so picture order follows
        // reading order.
        foreach (var chapterPath in book.ChapterPaths)
        {
            string normChapter = chapterPath.Replace('\\', '/');
            if (normalizedMap.TryGetValue(normChapter, out var chapterEntry))
            {
                string xhtml;
                try
                {
                    xhtml = Encoding.UTF8.GetString(chapterEntry.data);
                }
                catch
                {
                    continue;
                }

                var hrefs = FindImageHrefs(xhtml);
                foreach (var href in hrefs)
                {
                    // Hrefs resolve against the chapter's own path, e.g. OEBPS/Text/ch1.xhtml with
                    // ../Images/a.png gives OEBPS/Images/a.png.
                    string resolved = EpubReader.JoinPath(normChapter, href).Replace('\\', '/');
                    // An image already taken as the cover or from an earlier chapter is not listed
                    // again, so FromChapter names the first chapter that uses it.
                    if (referenced.Contains(resolved))
                        continue;

                    // Links that resolve to no entry, or to an entry that is not recognized as an
                    // image, are dropped without error and not marked as referenced.
                    if (normalizedMap.TryGetValue(resolved, out var imgEntry))
                    {
                        string ext = ExtensionFor(imgEntry.key, imgEntry.data);
                        if (ext != "")
                        {
                            result.Pictures.Add(new EpubPicture
                            {
                                EntryKey = imgEntry.key,
                                Extension = ext,
                                Data = imgEntry.data,
                                FromChapter = chapterPath
                            });
                            referenced.Add(resolved);
                        }
                    }
                }
            }
        }

        // Counts entries that look like images by bytes or name but were never emitted above; they
        // are reported only as a number.
        int unreferenced = 0;
        foreach (var kv in entries)
        {
            string norm = kv.Key.Replace('\\', '/');
            if (!referenced.Contains(norm))
            {
                string ext = ExtensionFor(kv.Key, kv.Value);
                if (ext != "")
                    unreferenced++;
            }
        }
        result.Unreferenced = unreferenced;

        // A book that parses but reaches no images is still a failure, even when Unreferenced is
        // above zero.
        if (result.Pictures.Count == 0)
        {
            result.Ok = false;
            result.Error = "본문이 가리키는 그림이 없습니다";
        }
        else
        {
            result.Ok = true;
        }

        return result;
    }

    /// <summary>
    /// Returns the chosen link attribute of each img or image tag, matched case-insensitively, in
    /// document order and with duplicates kept; null or empty input gives an empty list.
    /// </summary>
    public static List<string> FindImageHrefs(string xhtml)
    {
        var hrefs = new List<string>();
        if (string.IsNullOrEmpty(xhtml))
            return hrefs;

        int i = 0;
        int len = xhtml.Length;

        while (i < len)
        {
            // Comments are skipped whole so commented-out images are not collected; an
            // unterminated comment ends the scan with what has been found so far.
            if (i + 3 < len && xhtml[i] == '<' && xhtml[i + 1] == '!' && xhtml[i + 2] == '-' && xhtml[i + 3] == '-')
            {
                int end = xhtml.IndexOf("-->", i + 4, StringComparison.Ordinal);
                if (end < 0)
                    break;
                i = end + 3;
                continue;
            }

            if (xhtml[i] != '<')
            {
                i++;
                continue;
            }

            // Tag names run over letters, digits, colon and hyphen; closing tags and declarations
            // start with a character outside that set and are stepped over one character at a
            // time.
            int nameStart = i + 1;
            int nameEnd = nameStart;
            while (nameEnd < len)
            {
                char c = xhtml[nameEnd];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == ':' || c == '-')
                    nameEnd++;
                else
                    break;
            }

            if (nameEnd == nameStart)
            {
                i++;
                continue;
            }

            string tagName = xhtml.Substring(nameStart, nameEnd - nameStart).ToLowerInvariant();

            if (tagName == "img" || tagName == "image")
            {
                // The attribute section runs from just after the name up to the next '>', so it
                // begins with the whitespace FindAttr needs before each attribute name; a missing
                // '>' ends the scan.
                int tagCloseIdx = nameEnd;
                int tagEnd = xhtml.IndexOf('>', tagCloseIdx);
                if (tagEnd < 0)
                    break;

                var tagSection = xhtml.Substring(tagCloseIdx, tagEnd - tagCloseIdx);
                var hrefVal = ExtractAttrValue(tagSection);
                if (hrefVal != null)
                    hrefs.Add(hrefVal);

                i = tagEnd + 1;
                continue;
            }

            // Other tags are jumped to their next '>' so their attribute text is not scanned as
            // markup.
            int generalTagEnd = xhtml.IndexOf('>', nameEnd);
            if (generalTagEnd < 0)
                break;
            i = generalTagEnd + 1;
        }

        return hrefs;
    }

    /// <summary>
    /// Picks whichever of xlink:href, href and src is written earliest in the tag; if that earliest
    /// one has no quoted value, null is returned even when a later one has.
    /// </summary>
    private static string ExtractAttrValue(string attrSection)
    {
        int bestPos = -1;
        string bestVal = null;

        int xhAttrIdx = FindAttr(attrSection, "xlink:href");
        if (xhAttrIdx >= 0)
        {
            bestPos = xhAttrIdx;
            bestVal = GetQuotedValue(attrSection, xhAttrIdx);
        }

        int hrefIdx = FindAttr(attrSection, "href");
        if (hrefIdx >= 0)
        {
            if (bestPos < 0 || hrefIdx < bestPos)
            {
                bestPos = hrefIdx;
                bestVal = GetQuotedValue(attrSection, hrefIdx);
            }
        }

        int srcIdx = FindAttr(attrSection, "src");
        if (srcIdx >= 0)
        {
            if (bestPos < 0 || srcIdx < bestPos)
            {
                bestPos = srcIdx;
                bestVal = GetQuotedValue(attrSection, srcIdx);
            }
        }

        if (bestVal == null)
            return null;

        // Inline data URIs and absolute web links are dropped because they cannot name an entry in
        // the archive.
        if (bestVal.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return null;
        if (bestVal.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || bestVal.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return null;

        // The fragment is cut before unescaping so an escaped %23 stays part of the name, e.g.
        // a%20b.png#x becomes a b.png.
        int hashIdx = bestVal.IndexOf('#');
        if (hashIdx >= 0)
            bestVal = bestVal.Substring(0, hashIdx);

        try
        {
            bestVal = Uri.UnescapeDataString(bestVal);
        }
        catch
        {
        }

        return bestVal;
    }

    /// <summary>
    /// Returns the index of the whitespace before an attribute whose name matches
    /// case-insensitively and is followed, after optional spaces or tabs, by '='; -1 if none.
    /// Requiring whitespace first keeps href from matching inside xlink:href, and srcset fails the
    /// '=' check for src.
    /// </summary>
    private static int FindAttr(string section, string name)
    {
        int i = 0;
        int len = section.Length;
        int nameLen = name.Length;

        while (i < len)
        {
            if (section[i] == ' ' || section[i] == '\t' || section[i] == '\n' || section[i] == '\r')
            {
                int attrStart = i;
                while (i < len && (section[i] == ' ' || section[i] == '\t' || section[i] == '\n' || section[i] == '\r'))
                    i++;

                if (i + nameLen <= len)
                {
                    bool match = true;
                    for (int j = 0; j < nameLen; j++)
                    {
                        if (char.ToLowerInvariant(section[i + j]) != char.ToLowerInvariant(name[j]))
                        {
                            match = false;
                            break;
                        }
                    }
                    if (match)
                    {
                        int afterName = i + nameLen;
                        while (afterName < len && (section[afterName] == ' ' || section[afterName] == '\t'))
                            afterName++;
                        if (afterName < len && section[afterName] == '=')
                            return attrStart;
                    }
                }
                // On a failed match i already sits past the whitespace, and the loop then steps
                // through that attribute one character at a time until the next whitespace.
                continue;
            }

            i++;
        }

        return -1;
    }

    /// <summary>
    /// Reads the value after the first '=' at or after attrStart; only single- or double-quoted
    /// values count, and an unquoted or unterminated one gives null.
    /// </summary>
    private static string GetQuotedValue(string section, int attrStart)
    {
        int eq = section.IndexOf('=', attrStart);
        if (eq < 0)
            return null;
        int pos = eq + 1;

        int len = section.Length;
        while (pos < len && (section[pos] == ' ' || section[pos] == '\t'))
            pos++;

        if (pos >= len)
            return null;

        char quote = section[pos];
        if (quote != '"' && quote != '\'')
            return null;
        pos++;

        int valStart = pos;
        while (pos < len && section[pos] != quote)
            pos++;

        if (pos >= len)
            return null;

        return section.Substring(valStart, pos - valStart);
    }

    /// <summary>
    /// Signature bytes win over the name, so PNG data stored as pic.jpg yields .png; the name is
    /// used only when data is null or matches no signature, .jpeg folds into .jpg, and an empty
    /// result means not an image.
    /// </summary>
    public static string ExtensionFor(string entryKey, byte[] data)
    {
        if (data != null)
        {
            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
                return ".jpg";

            if (data.Length >= 8 &&
                data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 &&
                data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A)
                return ".png";

            if (data.Length >= 6)
            {
                if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38 && data[4] == 0x37 && data[5] == 0x61)
                    return ".gif";
                if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38 && data[4] == 0x39 && data[5] == 0x61)
                    return ".gif";
            }

            // Bytes 4 to 7 are not compared because a RIFF header keeps the chunk size there.
            if (data.Length >= 12 &&
                data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 &&
                data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
                return ".webp";
        }

        if (entryKey != null)
        {
            string lower = entryKey.ToLowerInvariant();
            if (lower.EndsWith(".jpg") || lower.EndsWith(".jpeg"))
                return ".jpg";
            if (lower.EndsWith(".png"))
                return ".png";
            if (lower.EndsWith(".gif"))
                return ".gif";
            if (lower.EndsWith(".webp"))
                return ".webp";
        }

        return "";
    }

    /// <summary>
    /// Returns the archive's own key for the OPF named by the first rootfile in
    /// META-INF/container.xml, or null when the container is missing, cannot be parsed or names no
    /// present entry; comparison is case-sensitive after slash normalization.
    /// </summary>
    public static string FindOpfKey(IReadOnlyDictionary<string, byte[]> entries)
    {
        string containerTarget = "META-INF/container.xml".Replace('\\', '/');
        string containerKey = null;
        byte[] containerData = null;

        foreach (var kv in entries)
        {
            if (kv.Key.Replace('\\', '/').Equals(containerTarget, StringComparison.Ordinal))
            {
                containerKey = kv.Key;
                containerData = kv.Value;
                break;
            }
        }

        if (containerKey == null || containerData == null)
            return null;

        string fullPath = null;
        try
        {
            var doc = XDocument.Parse(Encoding.UTF8.GetString(containerData));
            var rootfile = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile");
            if (rootfile != null)
                fullPath = (string)rootfile.Attribute("full-path");
        }
        catch
        {
            return null;
        }

        if (string.IsNullOrEmpty(fullPath))
            return null;

        string fullPathNorm = fullPath.Replace('\\', '/');
        foreach (var kv in entries)
        {
            if (kv.Key.Replace('\\', '/').Equals(fullPathNorm, StringComparison.Ordinal))
                return kv.Key;
        }

        return null;
    }
}

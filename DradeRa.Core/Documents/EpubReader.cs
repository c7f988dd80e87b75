/*
 * Opens an EPUB held as a dictionary of entry paths to bytes and finds its metadata and chapter
 * files. Read follows the chain from META-INF/container.xml to the OPF, then to its metadata for
 * title, author and language, its manifest mapping ids to hrefs, and its spine ordering those ids.
 * Every href resolves against the OPF's folder and is then matched to a real key after backslashes
 * become slashes, so ChapterPaths always holds keys present in the dictionary. JoinPath is shared
 * with EpubImages for resolving relative links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace DradeRa.Core.Documents;

/// <summary>
/// Title, Author and Language stay empty when the OPF has no metadata element; ChapterPaths holds
/// original entry keys in reading order.
/// </summary>
public sealed class EpubBook
{
    public bool Ok { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
    public List<string> ChapterPaths { get; } = new();
    public string Error { get; set; } = string.Empty;
}

public static class EpubReader
{
    /// <summary>
    /// Accepts an archive with META-INF/container.xml, or else a mimetype entry whose text starts
    /// with application/epub+zip; paths compare case-sensitively after slash normalization.
    /// </summary>
    public static bool LooksLikeEpub(IReadOnlyDictionary<string, byte[]> entries)
    {
        if (entries == null)
            return false;

        foreach (var key in entries.Keys)
        {
            if (NormalizeKey(key) == "META-INF/container.xml")
                return true;
        }

        if (TryGetKey(entries, "mimetype", out var mimetypeKey))
        {
            byte[] data = entries[mimetypeKey];
            if (data != null && data.Length >= "application/epub+zip".Length)
            {
                string content = Encoding.UTF8.GetString(data);
                if (content.StartsWith("application/epub+zip", StringComparison.Ordinal))
                    return true;
            }
        }

        return false;
    }

    public static EpubBook Read(IReadOnlyDictionary<string, byte[]> entries)
    {
        var book = new EpubBook();

        if (entries == null || entries.Count == 0)
        {
            book.Ok = false;
            book.Error = "빈 파일입니다";
            return book;
        }

        if (!TryGetKey(entries, "META-INF/container.xml", out var containerKey))
        {
            book.Ok = false;
            book.Error = "EPUB 이 아닙니다 (META-INF/container.xml 이 없습니다)";
            return book;
        }

        string rootfilePath = null;
        try
        {
            // Errors while parsing container.xml are swallowed and reported below the same way as
            // a container with no rootfile.
            var containerDoc = XDocument.Load(new MemoryStream(entries[containerKey]));
            var rootfileEl = containerDoc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "rootfile");
            if (rootfileEl != null)
                rootfilePath = rootfileEl.Attribute("full-path")?.Value;
        }
        catch
        {
        }

        if (string.IsNullOrEmpty(rootfilePath))
        {
            book.Ok = false;
            book.Error = "책 정보 파일을 찾지 못했습니다";
            return book;
        }

        if (!TryGetKey(entries, rootfilePath, out var opfKey))
        {
            book.Ok = false;
            book.Error = "책 정보 파일이 안에 없습니다: " + rootfilePath;
            return book;
        }

        XDocument opfDoc = null;
        try
        {
            opfDoc = XDocument.Load(new MemoryStream(entries[opfKey]));
        }
        catch
        {
            book.Ok = false;
            book.Error = "책 정보를 읽지 못했습니다";
            return book;
        }

        var package = opfDoc.Root;
        if (package == null)
        {
            book.Ok = false;
            book.Error = "책 정보를 읽지 못했습니다";
            return book;
        }

        var metadataEl = package.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata");
        if (metadataEl != null)
        {
            var titleEl = metadataEl.Elements().FirstOrDefault(e => e.Name.LocalName == "title");
            book.Title = titleEl?.Value ?? string.Empty;

            var creatorEl = metadataEl.Elements().FirstOrDefault(e => e.Name.LocalName == "creator");
            book.Author = creatorEl?.Value ?? string.Empty;

            var langEl = metadataEl.Elements().FirstOrDefault(e => e.Name.LocalName == "language");
            book.Language = langEl?.Value ?? string.Empty;
        }

        var manifestEl = package.Elements().FirstOrDefault(e => e.Name.LocalName == "manifest");
        // Ids match case-insensitively; a repeated id keeps its last href in the map, while the
        // list keeps every item in manifest order for the fallback below.
        var manifestById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var manifestItems = new List<(string id, string href)>();
        if (manifestEl != null)
        {
            foreach (var item in manifestEl.Elements().Where(e => e.Name.LocalName == "item"))
            {
                var idAttr = item.Attribute("id")?.Value;
                var hrefAttr = item.Attribute("href")?.Value;
                if (!string.IsNullOrEmpty(idAttr) && !string.IsNullOrEmpty(hrefAttr))
                {
                    manifestById[idAttr] = hrefAttr;
                    manifestItems.Add((idAttr, hrefAttr));
                }
            }
        }

        var spineEl = package.Elements().FirstOrDefault(e => e.Name.LocalName == "spine");
        var spineIdrefs = new List<string>();
        if (spineEl != null)
        {
            foreach (var itemref in spineEl.Elements().Where(e => e.Name.LocalName == "itemref"))
            {
                var idref = itemref.Attribute("idref")?.Value;
                if (!string.IsNullOrEmpty(idref))
                    spineIdrefs.Add(idref);
            }
        }

        // Keeps the trailing slash, e.g. OEBPS/content.opf gives OEBPS/, and a root-level OPF
        // gives an empty string.
        string opfDir = GetDirectory(rootfilePath);

        // Spine entries whose idref is not in the manifest, or whose file is absent, are skipped;
        // only an empty spine lets the manifest's HTML items stand in, in manifest order.
        if (spineIdrefs.Count > 0)
        {
            foreach (var idref in spineIdrefs)
            {
                if (manifestById.TryGetValue(idref, out var href))
                {
                    string fullTarget = ResolveHref(opfDir, href);
                    if (TryGetKey(entries, fullTarget, out var matchedKey))
                        book.ChapterPaths.Add(matchedKey);
                }
            }
        }
        else
        {
            foreach (var item in manifestItems)
            {
                var href = item.href;
                if (href.EndsWith(".xhtml", StringComparison.OrdinalIgnoreCase) ||
                    href.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    string fullTarget = ResolveHref(opfDir, href);
                    if (TryGetKey(entries, fullTarget, out var matchedKey))
                        book.ChapterPaths.Add(matchedKey);
                }
            }
        }

        // An OPF with no resolvable chapter is a failure, which also stops EpubImages.Read.
        if (book.ChapterPaths.Count == 0)
        {
            book.Ok = false;
            book.Error = "본문을 찾지 못했습니다";
            return book;
        }

        book.Ok = true;
        book.Error = string.Empty;
        return book;
    }

    /// <summary>
    /// opfPath is a file path: its last segment is dropped and href is applied to the rest,
    /// ignoring empty and '.' segments, with '..' popping one folder, e.g. OEBPS/Text/ch1.xhtml
    /// with ../Images/a.jpg gives OEBPS/Images/a.jpg. A '..' above the root is discarded, and only
    /// '/' splits segments.
    /// </summary>
    public static string JoinPath(string opfPath, string href)
    {
        // With no slash the base is the archive root, and href comes back as written, with no '.'
        // or '..' handling.
        if (!opfPath.Contains('/'))
            return href;

        int lastSlash = opfPath.LastIndexOf('/');
        string opfDir = opfPath.Substring(0, lastSlash + 1);

        var parts = new List<string>();

        if (opfDir.Length > 0)
        {
            foreach (var p in opfDir.Split('/'))
            {
                if (p != "" && p != ".")
                    parts.Add(p);
            }
        }

        foreach (var p in href.Split('/').Where(p => p != "" && p != ".").ToList())
        {
            if (p == "..")
            {
                if (parts.Count > 0)
                    parts.RemoveAt(parts.Count - 1);
            }
            else
            {
                parts.Add(p);
            }
        }

        return string.Join("/", parts);
    }

    static string NormalizeKey(string key)
    {
        return key.Replace('\\', '/');
    }

    /// <summary>
    /// A linear scan that returns the first key whose normalized form equals the target; on a miss
    /// actualKey is an empty string.
    /// </summary>
    static bool TryGetKey(IReadOnlyDictionary<string, byte[]> entries, string target, out string actualKey)
    {
        string normalizedTarget = NormalizeKey(target);
        foreach (var k in entries.Keys)
        {
            if (NormalizeKey(k) == normalizedTarget)
            {
                actualKey = k;
                return true;
            }
        }
        actualKey = string.Empty;
        return false;
    }

    static string GetDirectory(string opfPath)
    {
        int lastSlash = opfPath.LastIndexOf('/');
        if (lastSlash == -1)
            return string.Empty;
        return opfPath.Substring(0, lastSlash + 1);
    }

    /// <summary>
    /// Only %20 is decoded here, other escapes stay as written, and any fragment is dropped. The
    /// placeholder file name makes JoinPath use opfDir as the base; when opfDir is empty the name
    /// has no slash, so href comes back unresolved.
    /// </summary>
    static string ResolveHref(string opfDir, string href)
    {
        string cleaned = href.Replace("%20", " ");
        int hashIdx = cleaned.IndexOf('#');
        if (hashIdx != -1)
            cleaned = cleaned.Substring(0, hashIdx);
        return JoinPath(opfDir + "dummy.opf", cleaned);
    }
}

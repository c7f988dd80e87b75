using System.Xml.Linq;

namespace DradeRa.Core.Documents;

/// <summary>
/// EPUB 의 표지를 다루는 곳이다 — 책의 .opf 를 읽어 표지 그림을 넣거나 바꾸고, 표지 그림 주소를 읽는다.
///
/// 여기서는 표지 그림을 가리키는 item · 그 properties 의 cover-image · 보조 표시
/// (meta name="cover")만 짓는다.
/// </summary>
public static class EpubCover
{
    /// <summary>
    /// opfXml 에 표지 그림을 지정하고, 고친 글을 돌려준다.
    ///   - 다른 item 들의 properties 에서 cover-image 를 걷어낸다
    ///   - manifest 에 href=coverHref 인 item 이 이미 있으면 properties 에 cover-image 가 붙는지 확인
    ///   - 없으면 새 item(id=고유, href, media-type) 을 만들어 properties="cover-image" 로 넣는다
    ///   - metadata 에 name="cover" 인 meta 가 없으면 content=해당 item id 로 추가,
    ///     있으면 content 만 갈무리
    /// 실패하면 error 에 까닭을 적고, opfXml 이 비었으면 빈 글을, 그 밖에는 opfXml 을 그대로 돌려준다.
    /// </summary>
    public static string Apply(string opfXml, string coverHref, string mediaType, out string error)
    {
        error = string.Empty;

        // Only this failure returns an empty string; every later failure returns opfXml unchanged.
        if (string.IsNullOrWhiteSpace(opfXml))
        {
            error = "책 정보가 없습니다";
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(coverHref))
        {
            error = "표지 그림 주소가 없습니다";
            return opfXml; // 손대지 않고 되돌린다
        }

        if (string.IsNullOrWhiteSpace(mediaType))
        {
            error = "표지 그림 종류를 모르겠습니다";
            return opfXml;
        }

        XDocument doc;
        try
        {
            doc = XDocument.Parse(opfXml);
        }
        catch
        {
            error = "책 정보를 읽지 못했습니다";
            return opfXml;
        }

        var root = doc.Root;
        if (root is null)
        {
            error = "책 정보를 읽지 못했습니다";
            return opfXml;
        }

        // Matched by local name only, so the manifest is found with or without the OPF namespace.
        var manifest = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "manifest");
        if (manifest is null)
        {
            error = "책 정보에 목록이 없습니다";
            return opfXml;
        }

        // 옛 표지 표시를 조각에서 걷어낸다 — 표지 표시는 이번 그림의 item 에만 붙인다.
        foreach (var p in manifest.Elements().ToList())
        {
            // This also strips the flag from the item that will become the cover; it is re-added
            // below. For example, "nav cover-image" becomes "nav", and a lone "cover-image"
            // removes the attribute.
            var prop = p.Attribute("properties");
            if (prop is null) continue;
            var tokens = prop.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var kept = tokens.Where(t => t != "cover-image").ToList();
            if (kept.Count != tokens.Length)
            {
                if (kept.Count == 0)
                    prop.Remove(); // 빈 properties="" 줄은 글에 남지 않게 걷어낸다
                else
                    prop.Value = string.Join(" ", kept);
            }
        }

        // 같은 href 의 item 을 찾는다
        string Href(XElement e) => AttrOf(e, "href");

        // The href is compared as an exact string with no path normalisation, so a differently
        // cased path adds a second item.
        var existing = manifest.Elements().FirstOrDefault(e => e.Name.LocalName == "item" && Href(e) == coverHref);
        if (existing is null)
        {
            // 없으면 겹치지 않는 id 로 새 item 을 목록 끝에 넣는다
            var ns = manifest.Name.Namespace;
            // If "cover-image" and "cover-image2" are taken, the new id is "cover-image3".
            var newId = GenerateUniqueItemIds(manifest, "cover-image");
            // The item uses the manifest's namespace; a namespace-less child would serialise with
            // xmlns="".
            existing = new XElement(ns + "item",
                new XAttribute("id", newId),
                new XAttribute("href", coverHref),
                new XAttribute("media-type", mediaType));
            manifest.Add(existing);
        }

        var propAttr = existing.Attribute("properties");
        // Other properties on a reused item are kept, and its media-type is left as it was.
        List<string> tokensNow = propAttr is null ? new List<string>() : propAttr.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (!tokensNow.Contains("cover-image"))
        {
            tokensNow.Add("cover-image");
            existing.SetAttributeValue("properties", string.Join(" ", tokensNow));
        }

        // metadata — 보조 표시(meta name="cover")는 item id 로 갈무리하거나 새로 단다.
        var meta = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "metadata");
        // With no metadata element, no cover meta is added; only the manifest flag marks the
        // cover.
        if (meta is not null)
        {
            var ns = meta.Name.Namespace;
            var coverMeta = meta.Elements().FirstOrDefault(e => e.Name.LocalName == "meta" && AttrOf(e, "name") == "cover");
            // A reused item with no id gives the meta an empty content.
            var newId = AttrOf(existing, "id");
            if (coverMeta is null)
            {
                coverMeta = new XElement(ns + "meta",
                    new XAttribute("name", "cover"),
                    new XAttribute("content", newId));
                meta.Add(coverMeta);
            }
            else
            {
                coverMeta.SetAttributeValue("content", newId);
            }
        }

        // XDocument.ToString() omits the declaration, so one is prepended. It always says utf-8.
        error = string.Empty;
        // XML 머리표를 붙여 고친 글을 돌려준다.
        return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + Environment.NewLine + doc.ToString();
    }

    /// <summary>
    /// opf 에서 표지 그림의 href 를 돌려준다. 표지 그림이 없으면 빈 글이다.
    ///
    ///   1) manifest 에 properties="cover-image" 가 붙은 item 의 href (EPUB 3.0)
    ///   2) metadata 에 name="cover" 인 meta 의 content(item id) 에 해당하는 item 의 href (EPUB 2.0 방식)
    /// </summary>
    public static string ReadCoverHref(string opfXml)
    {
        if (string.IsNullOrWhiteSpace(opfXml)) return string.Empty;

        XDocument doc;
        try
        {
            doc = XDocument.Parse(opfXml);
        }
        catch
        {
            return string.Empty;
        }

        var root = doc.Root;
        if (root is null) return string.Empty;

        string Href(XElement e) => AttrOf(e, "href");

        var manifest = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "manifest");
        if (manifest is not null)
        {
            // The properties flag is checked first; a flagged item with an empty href falls
            // through to the meta lookup.
            var byProps = manifest.Elements().FirstOrDefault(e => e.Name.LocalName == "item" && HasCoverImageProperty(e));
            if (byProps is not null)
            {
                var h = Href(byProps);
                if (!string.IsNullOrEmpty(h)) return h;
            }
        }

        var metadata = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "metadata");
        // The meta path needs the manifest too, because content holds an item id, not an href.
        if (metadata is not null && manifest is not null)
        {
            var coverMeta = metadata.Elements().FirstOrDefault(e => e.Name.LocalName == "meta" && AttrOf(e, "name") == "cover");
            if (coverMeta is not null)
            {
                var id = AttrOf(coverMeta, "content");
                if (!string.IsNullOrEmpty(id))
                {
                    var item = manifest.Elements().FirstOrDefault(e => e.Name.LocalName == "item" && AttrOf(e, "id") == id);
                    if (item is not null)
                    {
                        var h = Href(item);
                        if (!string.IsNullOrEmpty(h)) return h;
                    }
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A null element or a missing attribute gives an empty string, so callers can compare without
    /// null checks.
    /// </summary>
    private static string AttrOf(XElement? element, string name)
    {
        var attr = element?.Attribute(name);
        return attr is null ? string.Empty : attr.Value;
    }

    private static bool HasCoverImageProperty(XElement item)
    {
        var prop = item.Attribute("properties");
        if (prop is null) return false;
        var tokens = prop.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The token match is exact and case-sensitive.
        return Array.IndexOf(tokens, "cover-image") >= 0;
    }

    /// <summary>
    /// Only item ids inside the manifest are checked. Numbering starts at 2, after the bare base
    /// id.
    /// </summary>
    private static string GenerateUniqueItemIds(XElement manifest, string baseId)
    {
        var existingIds = manifest.Elements()
            .Where(e => e.Name.LocalName == "item")
            .Select(e => AttrOf(e, "id"))
            .Where(id => id.Length > 0)
            .ToHashSet();

        var candidate = baseId;
        var n = 2;
        while (existingIds.Contains(candidate))
        {
            candidate = $"{baseId}{n}";
            n++;
        }
        return candidate;
    }
}

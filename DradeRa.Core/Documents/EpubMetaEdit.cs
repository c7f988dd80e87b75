/*
 * Reads or rewrites the title and creator inside an OPF package document held as a string. Apply
 * parses the XML, updates the first matching child of the root's metadata element and serializes
 * the tree with an explicit declaration; the read methods use the same first-match lookup by local
 * name, ignoring namespaces.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace DradeRa.Core.Documents;

public static class EpubMetaEdit
{
    const string DcNamespace = "http://purl.org/dc/elements/1.1/";
    const string XmlDeclaration = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

    /// <summary>
    /// A null title or author leaves that field untouched, while an empty string clears it; a parse
    /// failure returns the input unchanged with error set.
    /// </summary>
    public static string Apply(string opfXml, string newTitle, string newAuthor, out string error)
    {
        error = string.Empty;
        if (string.IsNullOrEmpty(opfXml))
            return string.Empty;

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
        if (root == null)
        {
            error = "책 정보를 읽지 못했습니다";
            return opfXml;
        }

        var metadata = root.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata");

        if (newTitle != null)
            SetOrCreateMetadataChild(ref metadata, root, "title", newTitle);
        if (newAuthor != null)
            SetOrCreateMetadataChild(ref metadata, root, "creator", newAuthor);

        // XDocument.ToString leaves out the declaration, so it is written back by hand.
        return XmlDeclaration + Environment.NewLine + doc.ToString();
    }

    /// <summary>
    /// A missing metadata element is created as the root's first child and returned through ref, so
    /// the second call reuses it rather than adding another. Only the first child with the local
    /// name changes, e.g. the first of several creators.
    /// </summary>
    static void SetOrCreateMetadataChild(ref XElement? metadata, XElement package, string localName, string value)
    {
        if (metadata == null)
        {
            metadata = new XElement(XName.Get("metadata"));
            package.AddFirst(metadata);
        }

        var child = metadata.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        if (child == null)
        {
            child = new XElement(XName.Get(localName, DcNamespace));
            metadata.Add(child);
        }

        child.Value = value;
    }

    public static string ReadTitle(string opfXml)
    {
        return ReadMetadataValue(opfXml, "title");
    }

    public static string ReadAuthor(string opfXml)
    {
        return ReadMetadataValue(opfXml, "creator");
    }

    /// <summary>
    /// Any parse error or missing element gives an empty string, so an absent value and a broken
    /// file look alike.
    /// </summary>
    static string ReadMetadataValue(string opfXml, string localName)
    {
        if (string.IsNullOrEmpty(opfXml))
            return string.Empty;

        try
        {
            var doc = XDocument.Parse(opfXml);
            var metadata = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata");
            var child = metadata?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return child?.Value ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}

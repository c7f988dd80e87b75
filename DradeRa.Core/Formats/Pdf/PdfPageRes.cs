namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// 쪽 하나의 자원(/Resources)과 본문(/Contents)에 덧붙이기.
/// 자원 사전은 쪽마다 새로 만들어 바꾼다 — 여러 쪽이 함께 쓰던 사전을 건드리지 않는다.
/// </summary>
public static class PdfPageRes
{
    /// <summary>/Resources 의 category(Font·XObject·ExtGState …) 사전에 name 으로 value 를 넣는다.</summary>
    public static void Put(PdfDocument doc, PdfObject page, string category, string name, PdfObject value)
    {
        var res = new Dictionary<string, PdfObject>(doc.Resolve(page.Get("Resources"))?.Map ?? new Dictionary<string, PdfObject>());
        var cat = new Dictionary<string, PdfObject>(doc.Resolve(res.GetValueOrDefault(category))?.Map ?? new Dictionary<string, PdfObject>());
        cat[name] = value;
        res[category] = PdfObject.MakeDict(cat);
        page.Map!["Resources"] = PdfObject.MakeDict(res);
    }

    /// <summary>쪽 본문 뒤에 content 를 잇는다. 원래 본문은 q … Q 로 감싸 그 상태(행렬·색)가 새 글에 새지 않게 한다.</summary>
    public static void AppendContent(PdfDocument doc, PdfObject page, byte[] content)
    {
        var old = doc.Resolve(page.Get("Contents"));
        var parts = new List<PdfObject>();
        if (old != null && old.Kind == PdfKind.Array) parts.AddRange(old.Items!);
        else if (old != null && old.Kind == PdfKind.Stream) parts.Add(page.Get("Contents")!);
        if (parts.Count > 0)
        {
            parts.Insert(0, Stream("q\n"u8.ToArray()));
            parts.Add(Stream([.. "Q\n"u8, .. content]));
        }
        else parts.Add(Stream(content));
        page.Map!["Contents"] = PdfObject.MakeArray(parts);
    }

    /// <summary>본문 스트림 하나 — FlateDecode 로 눌러 둔다.</summary>
    internal static PdfObject Stream(byte[] content)
    {
        var packed = PdfZlib.Pack(content);
        return PdfObject.MakeStream(new Dictionary<string, PdfObject>
        {
            ["Filter"] = PdfObject.MakeName("FlateDecode"),
            ["Length"] = PdfObject.MakeNumber(packed.Length),
        }, packed);
    }
}

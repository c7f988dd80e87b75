using System.Globalization;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 문서 정보(/Info) — 제목·지은이·주제·낱말·만든 프로그램·변환기·만든 때·고친 때.</summary>
public sealed class PdfMetadata
{
    private readonly List<KeyValuePair<string, string>> _fields = new();

    private static readonly (string Key, string Label)[] Keys =
    {
        ("Title", "제목"), ("Author", "지은이"), ("Subject", "주제"), ("Keywords", "낱말"),
        ("Creator", "만든 프로그램"), ("Producer", "PDF 변환기"), ("CreationDate", "만든 때"), ("ModDate", "고친 때"),
    };

    /// <summary>읽어 낸 것만 "이름: 값" 한 줄씩.</summary>
    public IEnumerable<string> Lines() => _fields.Select(kv => kv.Key + ": " + kv.Value);

    /// <summary>문서 정보를 읽는다. 잠겼거나 정보가 없으면 빈 것.</summary>
    public static PdfMetadata Read(byte[] source)
    {
        var meta = new PdfMetadata();
        var doc = PdfDocument.Open(source);
        if (doc.Error != null || doc.IsLocked) return meta;
        var info = doc.Resolve(doc.Trailer.GetValueOrDefault("Info"));
        foreach (var (key, label) in Keys)
        {
            var v = doc.Resolve(info?.Get(key));
            if (v == null || v.Kind != PdfKind.String) continue;
            var text = PdfTextEncoding.Strip(PdfTextEncoding.Decode(v.Bytes));
            if (key.EndsWith("Date")) text = Date(text);
            if (text.Length > 0) meta._fields.Add(new KeyValuePair<string, string>(label, text));
        }
        return meta;
    }

    /// <summary>"D:20240131093000+09'00'" 을 "2024-01-31 09:30" 으로. 못 읽으면 그대로.</summary>
    private static string Date(string raw)
    {
        var s = raw.StartsWith("D:") ? raw[2..] : raw;
        return s.Length >= 12 && DateTime.TryParseExact(s[..12], "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : s.Length >= 8 && DateTime.TryParseExact(s[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : raw;
    }
}

using System.Text;

namespace DradeRa.Core.Documents;

/// <summary>
/// 파일 하나에서 글자를 뽑아낸 결과.
/// 보통 글 파일은 바이트를 글로 풀고, 표시글은 태그를 걷어내며,
/// 그 밖은 묶음 풀기(ZipEntryBag.ReadBytes) → 문서에서 글 뽑기(DocText.Extract)로 읽는다.
/// </summary>
public sealed class DocumentTextResult
{
    /// <summary>
    /// False by default, so every early return in ReadFile reports failure without setting it.
    /// </summary>
    public bool Ok { get; set; }
    public string Text { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;

    /// <summary>"글 파일" · "표시글(태그를 걷어냈습니다)" · "묶음 문서" — 어떻게 읽었는지.</summary>
    public string How { get; set; } = string.Empty;

    /// <summary>묶음 문서에서 글을 담은 조각 수 — 글 파일과 .html 은 1.</summary>
    public int PartCount { get; set; } = 1;
    /// <summary>
    /// Set only for bundled documents; plain and markup files keep the default value.
    /// </summary>
    public DocKind Kind { get; set; }
}

public static class DocumentText
{
    // 그대로 글 파일로 볼 것들 — 바이트를 글로 푼다.
    private static readonly string[] PlainExtensions = { ".txt", ".md", ".csv", ".log", ".json", ".xml", ".ini", ".yml", ".yaml" };

    // 표시글은 태그 사이사이에 글이 앉아 있으니 DocText.StripXml 로 걷어낸다.
    private static readonly string[] MarkupExtensions = { ".html", ".htm", ".xhtml" };

    public static DocumentTextResult ReadFile(string path)
    {
        var result = new DocumentTextResult();
        // A null, empty or missing path fails with Ok false and an empty Text.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            result.Error = "파일을 찾지 못했습니다";
            return result;
        }

        string ext;
        byte[] raw;
        try
        {
            ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
            raw = File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            result.Error = "읽지 못했습니다 - " + ex.Message;
            return result;
        }

        // 보통 글 파일 — .txt·.md·.csv·.log·.json·.xml·.ini·.yml·.yaml
        if (Contains(PlainExtensions, ext))
        {
            result.Ok = true;
            result.Text = DecodeText(raw);
            result.How = "글 파일";
            return result;
        }

        // 표시글 — .html·.htm·.xhtml (글의 압축 묶음이 아니라 태그 사이에 글이 앉아 있다)
        if (Contains(MarkupExtensions, ext))
        {
            result.Ok = true;
            // Bytes are decoded first, so tags are stripped from characters, not raw bytes.
            result.Text = DocText.StripXml(DecodeText(raw));
            result.How = "표시글(태그를 걷어냈습니다)";
            return result;
        }

        // 그 밖은 묶음 문서로 푼다 — .hwpx·.docx·.xlsx·.pptx·.odt·.epub
        var bag = ZipEntryBag.ReadBytes(raw);
        // Any extension not listed above, including none, is tried as a bundle here.
        if (!bag.Ok)
        {
            result.Error = "읽지 못했습니다 - " + (bag.Error ?? "묶음 문서가 아닙니다");
            return result;
        }

        var got = DocText.Extract(bag.Entries);
        if (!got.Ok)
        {
            result.Error = got.Error ?? "글자를 못 뽑았습니다";
            return result;
        }

        result.Ok = true;
        // A null extracted text becomes empty, so Text is never null on success.
        result.Text = got.Text ?? string.Empty;
        result.How = "묶음 문서";
        result.Kind = got.Kind;
        result.PartCount = got.PartCount;
        return result;
    }

    /// 글 바이트 → 글자. BOM 표식(EF BB BF · FF FE · FE FF)으로 부호화를 먼저 고르고,
    /// 표식이 없으면 UTF-8 인지 먼저 확인한 뒤, 아니면 코드 페이지를 짐작해(기본 949) 푼다.
    public static string DecodeText(byte[] raw)
    {
        // Null or zero-length input yields an empty string, never an exception.
        if (raw is null || raw.Length == 0) return string.Empty;

        // BOM 표식: EF BB BF = UTF-8, FF FE = UTF-16LE, FE FF = UTF-16BE
        if (raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF)
            return Encoding.UTF8.GetString(raw, 3, raw.Length - 3);
        if (raw.Length >= 2 && raw[0] == 0xFF && raw[1] == 0xFE)
            return Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
        if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2);

        // BOM 표식 없음 — 올바른 UTF-8 이면 그대로 푼다.
        if (Text.Utf8Validator.IsValid(raw))
            return Encoding.UTF8.GetString(raw);

        // UTF-8 이 아닌 글 — 코드 페이지를 짐작해 푼다(기본 949)
        try
        {
            // Non-UTF-8 text goes to the detector with 949 as its fallback code page.
            return Text.CodePageDetector.Decode(raw, 949);
        }
        catch
        {
            // 풀리지 않는 바이트 묶음 — 마지막 수단으로 UTF-8 로 푼다
            return Encoding.UTF8.GetString(raw);
        }
    }

    /// <summary>
    /// Compares ordinally and ignores case, so ".TXT" matches ".txt".
    /// </summary>
    private static bool Contains(string[] list, string one)
    {
        for (int i = 0; i < list.Length; i++)
            if (string.Equals(list[i], one, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}

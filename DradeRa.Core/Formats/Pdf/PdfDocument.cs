using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// PDF 한 통을 연다 — startxref 에서 상호 참조표(xref 표·xref 스트림)를 /Prev 를 따라 모으고,
/// 표가 깨졌으면 파일을 훑어 "n g obj" 를 찾는다. 객체는 부를 때 한 번만 읽어 같은 것을 돌려준다
/// (같은 참조는 언제나 같은 PdfObject — PdfWriter 가 이것으로 쪽을 알아본다).
/// 암호(R6, AES-256)가 걸렸으면 받은 암호(없으면 빈 암호)로 열쇠를 풀어 글자와 스트림을 읽을 때 푼다.
/// 열쇠를 못 풀면 IsLocked 이고 쪽을 내주지 않는다. 깨진 파일에도 예외를 던지지 않고 Error 에 까닭을 둔다.
/// </summary>
public sealed class PdfDocument
{
    private static readonly string[] Inherited = { "Resources", "MediaBox", "CropBox", "Rotate" };

    private readonly byte[] _data;
    private readonly Dictionary<int, long> _offsets = new();
    private readonly Dictionary<int, (int Stream, int Index)> _packed = new();
    private readonly HashSet<int> _known = new();
    private readonly Dictionary<int, PdfObject?> _cache = new();
    private readonly Dictionary<int, (byte[] Body, List<KeyValuePair<int, int>> Index)?> _objStms = new();
    private Dictionary<int, long>? _scanned;
    private List<PdfObject>? _pages;
    private byte[]? _fileKey;
    private bool _plainStrings, _plainStreams, _plainMetadata;
    private string _lockWhy = string.Empty;

    public string? Error { get; private set; }

    /// <summary>암호가 걸렸는데 열쇠를 풀지 못했다 — 쪽을 읽을 수 없다.</summary>
    public bool IsLocked { get; private set; }

    public Dictionary<string, PdfObject> Trailer { get; } = new();

    /// <summary>/Encrypt 가 있는 문서인가(열렸든 잠겼든).</summary>
    public bool IsEncrypted { get; private set; }

    /// <summary>열쇠를 푼 암호가 무엇이었나 — "열기 암호" · "권한 암호".</summary>
    internal string OpenedWith { get; private set; } = string.Empty;

    /// <summary>풀어 읽은 글자·스트림 수.</summary>
    internal int Decrypted { get; private set; }

    private PdfDocument(byte[] data) { _data = data; }

    public static PdfDocument Open(byte[] data) => Open(data, null);

    /// <summary>암호를 주고 연다. null 이면 빈 암호로 열어 본다(열기 암호 없이 권한만 막힌 문서).</summary>
    public static PdfDocument Open(byte[] data, string? password)
    {
        var doc = new PdfDocument(data ?? Array.Empty<byte>());
        try { doc.Load(password); }
        catch (Exception ex) { doc.Error = "PDF 를 읽지 못했습니다: " + ex.Message; }
        return doc;
    }

    /// <summary>쪽이 없을 때 알릴 말 — 잠겼으면 그 까닭, 아니면 읽기 오류, 그도 없으면 fallback.</summary>
    public string WhyNoPages(string fallback) => IsLocked ? _lockWhy : Error ?? fallback;

    /// <summary>참조면 가리키는 객체를, 아니면 그대로 돌려준다.</summary>
    public PdfObject? Resolve(PdfObject? value)
    {
        for (int hop = 0; value != null && value.Kind == PdfKind.Ref && hop < 32; hop++)
            value = GetObject(value.RefNumber);
        return value != null && value.Kind == PdfKind.Ref ? null : value;
    }

    /// <summary>번호로 객체를 읽는다 — 한 번 읽은 것은 같은 것을 돌려준다. 없으면 null.</summary>
    public PdfObject? GetObject(int num)
    {
        if (_cache.TryGetValue(num, out var hit)) return hit;
        _cache[num] = null; // 읽는 중에 자기를 다시 부르면 null
        PdfObject? obj = null;
        if (_packed.TryGetValue(num, out var packed)) obj = FromObjStm(packed.Stream, packed.Index, num);
        else
        {
            if (_offsets.TryGetValue(num, out var at)) obj = ParseAt(at, num);
            if (obj == null && Scan().TryGetValue(num, out var again) && again != at) obj = ParseAt(again, num);
            if (obj != null && _fileKey != null) Decrypt(obj, 0);
        }
        _cache[num] = obj;
        return obj;
    }

    /// <summary>쪽 나무를 훑어 쪽 사전들을 차례대로 돌려준다. 위에서 물려받는 Resources·MediaBox·CropBox·Rotate 는
    /// 쪽 사전에 직접 넣어 둔다. 잠긴 문서는 빈 목록.</summary>
    public List<PdfObject> GetPages()
    {
        if (IsLocked || Error != null) return new List<PdfObject>();
        if (_pages == null)
        {
            _pages = new List<PdfObject>();
            try
            {
                var root = Resolve(Trailer.GetValueOrDefault("Root"));
                Walk(root?.Get("Pages"), new Dictionary<string, PdfObject>(), new HashSet<int>(), 0);
            }
            catch { /* 깨진 쪽 나무 — 찾은 데까지 */ }
        }
        return new List<PdfObject>(_pages);
    }

    private void Walk(PdfObject? node, Dictionary<string, PdfObject> inherit, HashSet<int> seen, int depth)
    {
        if (node == null || depth > 64 || _pages!.Count >= 100000) return;
        if (node.Kind == PdfKind.Ref && !seen.Add(node.RefNumber)) return;
        var dict = Resolve(node);
        if (dict?.Map == null) return;
        var kids = Resolve(dict.Get("Kids"));
        if (kids?.Items != null && dict.Get("Type")?.Name != "Page")
        {
            var mine = new Dictionary<string, PdfObject>(inherit);
            foreach (var key in Inherited)
                if (dict.Map.TryGetValue(key, out var v)) mine[key] = v;
            foreach (var kid in kids.Items) Walk(kid, mine, seen, depth + 1);
            return;
        }
        foreach (var kv in inherit)
            dict.Map.TryAdd(kv.Key, kv.Value);
        _pages.Add(dict);
    }

    // ------------------------------------------------------------ 여는 차례

    private void Load(string? password)
    {
        if (_data.Length == 0) { Error = "빈 파일입니다"; return; }
        int sx = LastIndexOf(_data, "startxref");
        if (sx >= 0)
        {
            var lexer = new PdfLexer(_data) { Position = sx + 9 };
            var t = lexer.Next();
            if (t.Kind == PdfTokenKind.Number && long.TryParse(t.Text, out var at))
                ReadXref(at, new HashSet<long>());
        }
        if (Resolve(Trailer.GetValueOrDefault("Root"))?.Map == null) Rebuild();
        if (Resolve(Trailer.GetValueOrDefault("Root"))?.Map == null)
        {
            Error = IndexOf(_data, "%PDF-", 0, Math.Min(_data.Length, 1024)) < 0 ? "PDF 파일이 아닙니다" : "PDF 의 목차(Root)를 찾지 못했습니다";
            return;
        }
        if (Trailer.TryGetValue("Encrypt", out var enc)) Unlock(enc, password);
    }

    /// <summary>at 자리의 xref 표 또는 xref 스트림을 읽고 /XRefStm·/Prev 를 따라간다. 먼저 읽은(새) 항목이 이긴다.</summary>
    private void ReadXref(long at, HashSet<long> visited)
    {
        if (at < 0 || at >= _data.Length || !visited.Add(at) || visited.Count > 256) return;
        var lexer = new PdfLexer(_data) { Position = (int)at };
        var t = lexer.Next();
        Dictionary<string, PdfObject>? dict = null;
        if (t.Kind == PdfTokenKind.Keyword && t.Text == "xref")
        {
            while (true)
            {
                var a = lexer.Next();
                if (a.Kind != PdfTokenKind.Number) { if (a.Kind == PdfTokenKind.Keyword && a.Text == "trailer") break; return; }
                var b = lexer.Next();
                if (b.Kind != PdfTokenKind.Number) return;
                int first = ToInt(a.Text), count = ToInt(b.Text);
                for (int k = 0; k < count; k++)
                {
                    var off = lexer.Next(); lexer.Next(); var kind = lexer.Next();
                    if (off.Kind != PdfTokenKind.Number || kind.Kind != PdfTokenKind.Keyword) return;
                    int num = first + k;
                    if (kind.Text != "n" || !_known.Add(num)) continue;
                    if (long.TryParse(off.Text, out var o) && o > 0) _offsets[num] = o;
                }
            }
            dict = PdfParser.ParseValue(lexer, _data)?.Map;
        }
        else if (t.Kind == PdfTokenKind.Number)
        {
            lexer.Next();
            if (lexer.Next().Text != "obj") return;
            var stream = PdfParser.ParseValue(lexer, _data);
            if (stream == null || stream.Kind != PdfKind.Stream) return;
            FixLength(stream);
            var body = PdfStreamData.Decode(this, stream);
            if (body == null) return;
            var w = Ints(stream.Get("W"));
            var index = Ints(stream.Get("Index"));
            foreach (var e in PdfXrefStream.Parse(body, w, index.Count > 0 ? index : null, stream.Get("Size")?.AsInt(0) ?? 0))
            {
                if (!_known.Add(e.Number)) continue;
                if (e.Type == 1 && e.Field2 > 0) _offsets[e.Number] = e.Field2;
                else if (e.Type == 2) _packed[e.Number] = ((int)e.Field2, e.Field3);
            }
            dict = stream.Map;
        }
        if (dict == null) return;
        foreach (var key in new[] { "Root", "Info", "Encrypt", "ID", "Size" })
            if (dict.TryGetValue(key, out var v)) Trailer.TryAdd(key, v);
        if (dict.TryGetValue("XRefStm", out var xs)) ReadXref((long)xs.AsNumber(-1), visited);
        if (dict.TryGetValue("Prev", out var prev)) ReadXref((long)prev.AsNumber(-1), visited);
    }

    /// <summary>표가 깨졌을 때: 훑어 찾은 객체 자리로 표를 새로 세우고, 마지막 trailer(없으면 /Catalog)를 목차로 삼는다.</summary>
    private void Rebuild()
    {
        _cache.Clear();
        _packed.Clear();
        _offsets.Clear();
        Trailer.Clear();
        foreach (var kv in Scan()) _offsets[kv.Key] = kv.Value;
        for (int at = LastIndexOf(_data, "trailer"); at >= 0 && !Trailer.ContainsKey("Root"); at = LastIndexOf(_data, "trailer", at - 1))
        {
            var lexer = new PdfLexer(_data) { Position = at + 7 };
            var dict = PdfParser.ParseValue(lexer, _data)?.Map;
            if (dict != null && dict.ContainsKey("Root"))
                foreach (var key in new[] { "Root", "Info", "Encrypt", "ID" })
                    if (dict.TryGetValue(key, out var v)) Trailer[key] = v;
        }
        foreach (var num in _offsets.Keys.OrderBy(n => n).ToList())
        {
            var obj = GetObject(num);
            if (obj?.Get("Type")?.Name == "ObjStm" && obj.Kind == PdfKind.Stream)
            {
                var index = ObjStm(num)?.Index;
                for (int i = 0; index != null && i < index.Count; i++)
                    if (!_offsets.ContainsKey(index[i].Key)) _packed.TryAdd(index[i].Key, (num, i));
            }
            if (obj?.Get("Type")?.Name == "XRef" && obj.Get("Root") != null && !Trailer.ContainsKey("Root"))
                foreach (var key in new[] { "Root", "Info", "Encrypt", "ID" })
                    if (obj.Map!.TryGetValue(key, out var v)) Trailer[key] = v;
        }
        if (!Trailer.ContainsKey("Root"))
            foreach (var num in _offsets.Keys.Concat(_packed.Keys).OrderBy(n => n).ToList())
                if (GetObject(num)?.Get("Type")?.Name == "Catalog") { Trailer["Root"] = PdfObject.MakeRef(num, 0); break; }
    }

    /// <summary>파일 전체에서 "n g obj" 를 찾아 번호 → 자리(같은 번호는 뒤의 것)를 만든다. 한 번만 훑는다.</summary>
    private Dictionary<int, long> Scan()
    {
        if (_scanned != null) return _scanned;
        _scanned = new Dictionary<int, long>();
        for (int i = IndexOf(_data, "obj", 0, _data.Length); i >= 0; i = IndexOf(_data, "obj", i + 3, _data.Length))
        {
            if (i + 3 < _data.Length && !PdfLexer.IsWhite(_data[i + 3]) && !PdfLexer.IsDelimiter(_data[i + 3])) continue;
            int p = i - 1;
            if (p < 0 || !PdfLexer.IsWhite(_data[p])) continue;
            while (p >= 0 && PdfLexer.IsWhite(_data[p])) p--;
            int genEnd = p;
            while (p >= 0 && _data[p] >= '0' && _data[p] <= '9') p--;
            if (p == genEnd || p < 0 || !PdfLexer.IsWhite(_data[p])) continue;
            while (p >= 0 && PdfLexer.IsWhite(_data[p])) p--;
            int numEnd = p;
            while (p >= 0 && _data[p] >= '0' && _data[p] <= '9') p--;
            if (p == numEnd || numEnd - p > 9) continue;
            _scanned[ToInt(Encoding.ASCII.GetString(_data, p + 1, numEnd - p))] = p + 1;
        }
        return _scanned;
    }

    private PdfObject? ParseAt(long at, int num)
    {
        if (at < 0 || at >= _data.Length) return null;
        var lexer = new PdfLexer(_data) { Position = (int)at };
        var a = lexer.Next();
        var b = lexer.Next();
        var c = lexer.Next();
        if (a.Kind != PdfTokenKind.Number || ToInt(a.Text) != num || b.Kind != PdfTokenKind.Number || c.Text != "obj") return null;
        var obj = PdfParser.ParseValue(lexer, _data);
        if (obj != null && obj.Kind == PdfKind.Stream) FixLength(obj);
        return obj;
    }

    /// <summary>/Length 가 참조라 파서가 endstream 까지 담았으면, 참조를 풀어 그 길이로 자른다(없으면 끝 줄바꿈만 뗀다).</summary>
    private void FixLength(PdfObject stream)
    {
        var len = stream.Get("Length");
        if (len != null && len.Kind == PdfKind.Number) return;
        var raw = stream.StreamRaw;
        int n = len != null && len.Kind == PdfKind.Ref ? Resolve(len)?.AsInt(-1) ?? -1 : -1;
        if (n < 0 || n > raw.Length)
        {
            n = raw.Length;
            if (n > 0 && raw[n - 1] == '\n') n--;
            if (n > 0 && raw[n - 1] == '\r') n--;
        }
        if (n != raw.Length) stream.StreamRaw = raw.AsSpan(0, n).ToArray();
    }

    /// <summary>object stream 에 든 객체 하나 — 스트림은 통째로 한 번 풀어 둔다. 안의 객체는 따로 암호가 걸리지 않는다.</summary>
    private PdfObject? FromObjStm(int streamNum, int index, int num)
    {
        var stm = ObjStm(streamNum);
        if (stm == null) return null;
        var list = stm.Value.Index;
        int at = index >= 0 && index < list.Count && list[index].Key == num ? index : list.FindIndex(kv => kv.Key == num);
        if (at < 0) return null;
        return PdfParser.ParseValue(new PdfLexer(stm.Value.Body) { Position = list[at].Value }, stm.Value.Body);
    }

    private (byte[] Body, List<KeyValuePair<int, int>> Index)? ObjStm(int streamNum)
    {
        if (_objStms.TryGetValue(streamNum, out var hit)) return hit;
        _objStms[streamNum] = null;
        var stream = GetObject(streamNum);
        var body = stream == null || stream.Kind != PdfKind.Stream ? null : PdfStreamData.Decode(this, stream);
        if (body == null) return null;
        var index = PdfXrefStream.ReadObjStmIndex(body, Resolve(stream!.Get("N"))?.AsInt(0) ?? 0, Resolve(stream.Get("First"))?.AsInt(0) ?? 0);
        return _objStms[streamNum] = (body, index);
    }

    // ------------------------------------------------------------ 암호

    /// <summary>표준 보안 처리기 R6(AESV3)만 푼다. 열쇠를 못 풀면 잠근다.</summary>
    private void Unlock(PdfObject encRef, string? password)
    {
        IsEncrypted = true;
        var enc = Resolve(encRef);
        _cache.Clear(); // 암호를 알기 전에 읽은 객체는 다시 읽는다(푼 것으로)
        _objStms.Clear();
        if (encRef.Kind == PdfKind.Ref && enc != null) _cache[encRef.RefNumber] = enc;
        int r = enc?.Get("R")?.AsInt(0) ?? 0;
        if (enc?.Get("Filter")?.Name != "Standard" || r != 6)
        {
            IsLocked = true;
            _lockWhy = "이 PDF 는 아직 풀지 못하는 방식으로 잠겨 있습니다 (AES-256 만 풉니다)";
            return;
        }
        byte[] u = enc.Get("U")?.Bytes ?? Array.Empty<byte>(), o = enc.Get("O")?.Bytes ?? Array.Empty<byte>();
        if (u.Length > 48) u = u[..48];
        if (o.Length > 48) o = o[..48];
        byte[] ue = enc.Get("UE")?.Bytes ?? Array.Empty<byte>(), oe = enc.Get("OE")?.Bytes ?? Array.Empty<byte>();
        byte[]? key = u.Length == 48 && o.Length == 48 && ue.Length == 32 && oe.Length == 32
            ? PdfCrypt.RecoverFileKey(password ?? string.Empty, u, ue, o, oe)
            : null;
        if (key == null)
        {
            IsLocked = true;
            _lockWhy = password == null
                ? "잠긴 PDF 입니다. 먼저 「암호 풀기」로 푼 뒤에 해 주세요"
                : "암호가 맞지 않습니다";
            return;
        }
        OpenedWith = PdfCrypt.IsUserPassword(password ?? string.Empty, u) ? "열기 암호" : "권한 암호";
        _plainStrings = enc.Get("StrF")?.Name == "Identity";
        _plainStreams = enc.Get("StmF")?.Name == "Identity";
        _plainMetadata = enc.Get("EncryptMetadata")?.Kind == PdfKind.Bool && !enc.Get("EncryptMetadata")!.Bool;
        _fileKey = key;
    }

    private void Decrypt(PdfObject v, int depth)
    {
        if (depth > 64) return;
        switch (v.Kind)
        {
            case PdfKind.String when !_plainStrings:
                var s = PdfCrypt.DecryptStringOrStream(_fileKey!, v.Bytes);
                if (s != null) { v.Bytes = s; Decrypted++; }
                break;
            case PdfKind.Array:
                foreach (var item in v.Items!) Decrypt(item, depth + 1);
                break;
            case PdfKind.Dict:
            case PdfKind.Stream:
                foreach (var item in v.Map!.Values) Decrypt(item, depth + 1);
                var type = v.Get("Type")?.Name;
                if (v.Kind == PdfKind.Stream && !_plainStreams && type != "XRef" && !(type == "Metadata" && _plainMetadata))
                {
                    var b = PdfCrypt.DecryptStringOrStream(_fileKey!, v.StreamRaw);
                    if (b != null) { v.StreamRaw = b; Decrypted++; }
                }
                break;
        }
    }

    // ------------------------------------------------------------ 도우미

    private List<int> Ints(PdfObject? array)
    {
        var list = new List<int>();
        var a = Resolve(array);
        if (a?.Items != null) foreach (var item in a.Items) list.Add(Resolve(item)?.AsInt(0) ?? 0);
        return list;
    }

    private static int ToInt(string s) => int.TryParse(s, out var v) ? v : -1;

    private static int IndexOf(byte[] hay, string needle, int from, int to)
    {
        var n = Encoding.ASCII.GetBytes(needle);
        int i = hay.AsSpan(from, Math.Max(0, to - from)).IndexOf(n);
        return i < 0 ? -1 : from + i;
    }

    private static int LastIndexOf(byte[] hay, string needle, int before = int.MaxValue)
    {
        int end = Math.Min(hay.Length, before < int.MaxValue ? before + needle.Length : hay.Length);
        return end <= 0 ? -1 : hay.AsSpan(0, end).LastIndexOf(Encoding.ASCII.GetBytes(needle));
    }
}

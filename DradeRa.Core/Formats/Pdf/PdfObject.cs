namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// PDF 값 하나 — 숫자·이름·글자·배열·사전·스트림·참조.
/// 사전(Map)과 배열(Items)은 그대로 고칠 수 있고, 스트림의 사전도 Map 이다.
/// 스트림이 아니면 StreamRaw 는 빈 배열, 사전이 아니면 Map 은 null, 배열이 아니면 Items 는 null.
/// </summary>
public sealed class PdfObject
{
    public PdfKind Kind { get; private init; }
    public bool Bool { get; private init; }
    public double Number { get; private init; }
    public string Name { get; private init; } = string.Empty;

    /// <summary>글자(string) 값의 바이트 — 암호가 걸린 문서는 푼 뒤의 바이트.</summary>
    public byte[] Bytes { get; internal set; } = Array.Empty<byte>();

    /// <summary>스트림 본문 그대로(필터는 풀지 않은 바이트, 암호는 푼 바이트).</summary>
    public byte[] StreamRaw { get; internal set; } = Array.Empty<byte>();

    public Dictionary<string, PdfObject>? Map { get; private init; }
    public List<PdfObject>? Items { get; private init; }
    public int RefNumber { get; private init; }
    public int RefGeneration { get; private init; }

    public static PdfObject MakeNull() => new() { Kind = PdfKind.Null };
    public static PdfObject MakeBool(bool value) => new() { Kind = PdfKind.Bool, Bool = value };
    public static PdfObject MakeNumber(double value) => new() { Kind = PdfKind.Number, Number = value };
    public static PdfObject MakeName(string name) => new() { Kind = PdfKind.Name, Name = name ?? string.Empty };
    public static PdfObject MakeString(byte[] bytes) => new() { Kind = PdfKind.String, Bytes = bytes ?? Array.Empty<byte>() };
    public static PdfObject MakeRef(int num, int gen) => new() { Kind = PdfKind.Ref, RefNumber = num, RefGeneration = gen };
    public static PdfObject MakeArray(List<PdfObject> items) => new() { Kind = PdfKind.Array, Items = items ?? new List<PdfObject>() };
    public static PdfObject MakeDict(Dictionary<string, PdfObject> map) => new() { Kind = PdfKind.Dict, Map = map ?? new Dictionary<string, PdfObject>() };

    public static PdfObject MakeStream(Dictionary<string, PdfObject> map, byte[] raw) =>
        new() { Kind = PdfKind.Stream, Map = map ?? new Dictionary<string, PdfObject>(), StreamRaw = raw ?? Array.Empty<byte>() };

    /// <summary>사전(스트림 사전 포함)에서 키의 값을 꺼낸다. 없거나 사전이 아니면 null — 참조는 풀지 않는다.</summary>
    public PdfObject? Get(string key) => Map != null && Map.TryGetValue(key, out var v) ? v : null;

    public int AsInt(int fallback) => Kind == PdfKind.Number ? (int)Number : fallback;

    public double AsNumber(double fallback) => Kind == PdfKind.Number ? Number : fallback;
}

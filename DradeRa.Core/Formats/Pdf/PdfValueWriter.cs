using System.Globalization;
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// PDF 값을 파일에 적는 글(직접 객체 문법)로 바꾼다. 숫자는 나라 설정과 무관하게, 이름은 #xx 로 감싸고,
/// 글자는 16진(&lt;…&gt;)으로, 참조는 "n 0 R" 로 적는다. 스트림은 사전만 적는다 — 본문은 PdfWriter 가 잇는다.
/// 암호를 거는 문서면 글자마다 파일 열쇠로 AES-256 을 걸어 적고, 스트림 /Length 는 암호를 건 길이로 적는다(값 자체는 건드리지 않는다).
/// </summary>
public static class PdfValueWriter
{
    public static string Write(PdfObject value, byte[]? stringKey = null)
    {
        var sb = new StringBuilder();
        Append(sb, value, 0, stringKey);
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, PdfObject? v, int depth, byte[]? key)
    {
        if (v == null || depth > 64) { sb.Append("null"); return; }
        switch (v.Kind)
        {
            case PdfKind.Bool: sb.Append(v.Bool ? "true" : "false"); break;
            case PdfKind.Number: sb.Append(Number(v.Number)); break;
            case PdfKind.Name: AppendName(sb, v.Name); break;
            case PdfKind.String:
                sb.Append('<');
                var bytes = key == null ? v.Bytes
                    : PdfCrypt.EncryptStringOrStream(key, v.Bytes, System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                sb.Append('>');
                break;
            case PdfKind.Ref:
                sb.Append(v.RefNumber.ToString(CultureInfo.InvariantCulture)).Append(' ')
                  .Append(v.RefGeneration.ToString(CultureInfo.InvariantCulture)).Append(" R");
                break;
            case PdfKind.Array:
                sb.Append('[');
                for (int i = 0; i < v.Items!.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    Append(sb, v.Items[i], depth + 1, key);
                }
                sb.Append(']');
                break;
            case PdfKind.Dict:
            case PdfKind.Stream:
                sb.Append("<<");
                foreach (var kv in v.Map!)
                {
                    sb.Append(' ');
                    AppendName(sb, kv.Key);
                    sb.Append(' ');
                    // 암호를 걸 스트림의 길이는 IV 16바이트와 채움(1~16바이트)을 더한 길이다.
                    if (key != null && v.Kind == PdfKind.Stream && kv.Key == "Length")
                        sb.Append(Number(v.StreamRaw.Length / 16 * 16 + 32));
                    else Append(sb, kv.Value, depth + 1, key);
                }
                sb.Append(" >>");
                break;
            default: sb.Append("null"); break;
        }
    }

    private static string Number(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
        if (Math.Abs(d) < 1e15 && d == Math.Floor(d)) return ((long)d).ToString(CultureInfo.InvariantCulture);
        return d.ToString("0.######", CultureInfo.InvariantCulture);
    }

    private static void AppendName(StringBuilder sb, string name)
    {
        sb.Append('/');
        // 읽은 이름은 #xx 를 바이트 하나씩 글자로 담았다 — 그대로 되돌린다. 그 밖의 글자는 UTF-8.
        var bytes = name.All(c => c <= 0xFF) ? Encoding.Latin1.GetBytes(name) : Encoding.UTF8.GetBytes(name);
        foreach (var b in bytes)
        {
            if (b < 0x21 || b > 0x7E || b == '#' || "()<>[]{}/%".IndexOf((char)b) >= 0)
                sb.Append('#').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            else sb.Append((char)b);
        }
    }
}

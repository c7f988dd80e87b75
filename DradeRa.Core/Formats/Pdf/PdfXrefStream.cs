using System.Collections.Generic;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>
/// cross-reference stream(/Type /XRef)과 object stream(/Type /ObjStm)의 머리를 푼다.
/// ──────────────────────────────────────────────
/// XRef stream 형식 (PDF 32000-1 7.5.8):
///   ·스트림 사전에 /W [w1 w2 w3](각 항목 필드 폭), /Size, /Index, /Filter, /Root, /Prev가 붙고
///   ·본문이 지정한 폭대로 잘린 binary table이다.
///   ·필드1이 빠졌을 때(w1=0) 기본 type은 1(직접 위치). 폭이 0인 필드는 기본값 0을 쓴다.
/// ObjStm(object stream) 형식 (7.5.7):
///   ·스트림 사전의 /N(객체 수), /First(본문에서 실제 객체가 시작하는 오프셋).
///   ·해제된 본문 앞에 "객체번호 오프셋" 쌍이 N개 나오고, 오프셋은 First를 더한 위치다.
/// ──────────────────────────────────────────────
/// 필드 의미: type 0=free / type 1=offset(파일 위치) / type 2=in-stream(objstm 안, 필드2=그 스트림 번호, 필드3=안에서의 색인).
/// </summary>
public static class PdfXrefStream
{
    /// <summary>
    /// /Size가 비정상적으로 크거나 행이 덜 찼을 때 무한히 채우지 않도록 건 안전 상한.
    /// </summary>
    private const int MaxEntries = 5_000_000;

    /// <summary>해제된 XRef stream 본문을 행별로 자른다.</summary>
    /// <param name="w">[w1 w2 w3] (필드 폭, byte)</param>
    /// <param name="index">[시작번호, 개수, ...] 여러 구간. null이거나 짝이 맞지 않으면 [0, size].</param>
    public static List<XrefStreamEntry> Parse(byte[] decoded, IReadOnlyList<int> w, IReadOnlyList<int> index, int size)
    {
        var output = new List<XrefStreamEntry>();
        if (decoded == null || w == null || w.Count != 3) return output;

        int w1 = w[0], w2 = w[1], w3 = w[2];
        // Each field is at most 8 bytes so it fits in a long. All-zero widths would give
        // zero-length rows.
        if (w1 < 0 || w2 < 0 || w3 < 0 || w1 > 8 || w2 > 8 || w3 > 8 || w1 + w2 + w3 == 0) return output;

        // /Index 구간 목록.
        var sections = new List<int>();
        // An empty or odd-length /Index falls back to a single section [0, size].
        if (index != null && index.Count > 0 && index.Count % 2 == 0)
        {
            for (int i = 0; i < index.Count; i++) sections.Add(index[i]);
        }
        else
        {
            sections.Add(0);
            // A negative /Size gives no rows.
            sections.Add(size < 0 ? 0 : size);
        }

        int rowWidth = w1 + w2 + w3;
        int position = 0;
        for (int s = 0; s + 1 < sections.Count; s += 2)
        {
            int firstNumber = sections[s];
            // A negative count gives no rows for that section.
            long count = sections[s + 1];
            for (long k = 0; k < count; k++)
            {
                // A truncated row or the entry cap ends parsing, and the rows read so far are
                // kept.
                if (position + rowWidth > decoded.Length || output.Count >= MaxEntries) return output;

                // For example, with W [1 2 1] the row 01 00 0F 00 gives type 1, field2 15 and
                // field3 0.
                int type = w1 == 0 ? 1 : (int)ReadBigEndian(decoded, position, w1);
                long field2 = w2 == 0 ? 0 : ReadBigEndian(decoded, position + w1, w2);
                int field3 = w3 == 0 ? 0 : (int)ReadBigEndian(decoded, position + w1 + w2, w3);
                position += rowWidth;

                output.Add(new XrefStreamEntry
                {
                    Number = firstNumber + (int)k,
                    Type = type,
                    Field2 = field2,
                    Field3 = field3,
                });
            }
        }
        return output;
    }

    /// <summary>
    /// object stream 머리: "객체번호 오프셋" 쌍 N개. first는 /First(해제된 본문에서 실제 객체가 시작하는 위치).
    /// 돌려주는 오프셋은 first를 더한 본문 안의 위치다.
    /// </summary>
    public static List<KeyValuePair<int, int>> ReadObjStmIndex(byte[] decoded, int n, int first)
    {
        var output = new List<KeyValuePair<int, int>>();
        if (decoded == null || n <= 0) return output;

        // first가 0 이하이거나 길이를 넘으면 스트림 전체를 머리로 본다.
        int headLength = first >= 1 && first <= decoded.Length ? first : decoded.Length;
        // If first is past the end, baseOffset still adds it, so every offset falls out of range
        // and is skipped.
        int baseOffset = first > 0 ? first : 0;

        // 10진 정수 토큰 2N개를 읽는다.
        var numbers = new List<int>();
        int position = 0;
        while (position < headLength && numbers.Count < n * 2)
        {
            byte c = decoded[position];
            // This is the PDF whitespace set, which includes NUL.
            if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f' || c == 0) { position++; continue; }
            if (c < '0' || c > '9') break; // 정수가 아닌 게 나오면 여기까지.

            long value = 0;
            while (position < headLength && decoded[position] >= '0' && decoded[position] <= '9')
            {
                value = value * 10 + (decoded[position] - '0');
                // This return happens before any pair is built, so a single overlong number makes
                // the whole result empty.
                if (value > int.MaxValue) return output;
                position++;
            }
            numbers.Add((int)value);
        }

        // A trailing unpaired number is ignored, and at most n pairs are returned.
        for (int i = 0; i + 1 < numbers.Count && output.Count < n; i += 2)
        {
            // For example, first 50 and the pair "12 30" give object 12 at offset 80.
            long offset = (long)baseOffset + numbers[i + 1];
            if (offset >= decoded.Length) continue; // 범위 밖 항목은 건너뛴다.
            output.Add(new KeyValuePair<int, int>(numbers[i], (int)offset));
        }
        return output;
    }

    private static long ReadBigEndian(byte[] data, int offset, int length)
    {
        long value = 0;
        for (int i = 0; i < length; i++) value = (value << 8) | data[offset + i];
        return value;
    }
}

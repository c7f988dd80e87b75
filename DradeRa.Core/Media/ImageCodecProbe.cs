using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DradeRa.Core.Media
{
    /// <summary>
    /// 그림 코덱 시험 결과 하나. CanRead 는 세 칸이다.
    /// = true  → 코덱이 이 그림을 받았다.
    /// = false → 코덱이 이 그림을 거부했다.
    /// = null  → 알 수 없다. UI 에선 "확인 불가"로 보여 준다.
    /// </summary>
    public sealed class CodecProbe
    {
        /// <summary>
        /// Matched against ImageMagics formats with a case-sensitive comparison.
        /// </summary>
        public string Format     { get; set; } = string.Empty;
        /// <summary>판독 가능 여부. null = 알 수 없음.</summary>
        public bool?  CanRead    { get; set; }
        public string Detail     { get; set; } = string.Empty;
        /// <summary>화면에 보여 줄 저장소 안내.</summary>
        public string StoreHint  { get; set; } = string.Empty;
    }

    /// <summary>
    /// 그림 코덱이 실제로 읽히는지 가리는 도우미.
    /// 파일 확장자로는 코덱이 읽히는지 알 수 없으므로, 워커가 시험한 결과를 받아 정리한다.
    /// </summary>
    public static class ImageCodecProbe
    {
        /// <summary>화면에 적을 이름.</summary>
        public static string DisplayName(string format) => format switch
        {
            "webp" => "WebP",
            "avif" => "AVIF",
            "heic" => "HEIC",
            "jxl"  => "JPEG XL",
            _      => format,
        };

        /// <summary>
        /// 시험용 바이트열 = 파일 머리글 뒤에 0 바이트 24개를 붙인다.
        /// </summary>
        public static byte[] ProbeBytes(byte[] magic)
        {
            // The padding bytes are zero because a new array starts zeroed. Example: the 2-byte
            // jxl header gives 26 bytes.
            byte[] buf = new byte[magic.Length + 24];
            Array.Copy(magic, buf, magic.Length);
            return buf;
        }

        /// <summary>
        /// 시험 중 난 예외를 판정으로 바꾼다 (CodecProbe.CanRead 와 같은 세 칸).
        /// 가릴 수 없으면 null.
        /// </summary>
        public static bool? ClassifyProbeFailure(Exception ex)
        {
            try
            {
                // Only one level of InnerException is unwrapped.
                Exception root = ex.InnerException ?? ex;

                // The COM codes are checked before the type checks below.
                if (root is COMException com)
                {
                    int hr = com.HResult;
                    if (hr == unchecked((int)0xC00D36BE)) return true;
                    if (hr == unchecked((int)0x88982F50)) return false;  // WIC 컴포넌트 없음
                    if (hr == unchecked((int)0x88982F8B)) return false;
                }

                string type = root.GetType().Name;
                // The match is on the type name only, so a type with this name from any namespace
                // counts.
                if (type == "FileFormatException")  return true;
                // This also matches types derived from NotSupportedException.
                if (root is NotSupportedException)  return false;

                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// 워커가 보낸 항목들을 CodecProbe 목록으로 바꾼다. 못 읽는 항목은 건너뛴다.
        /// </summary>
        public static List<CodecProbe> FromWorkerItems(IEnumerable<JsonElement> items)
        {
            var list = new List<CodecProbe>();
            foreach (JsonElement it in items)
            {
                // A field with the wrong JSON kind makes GetString throw, and the catch then drops
                // only that item.
                try
                {
                    var p = new CodecProbe();
                    // A missing format leaves Format empty, which matches no hint.
                    if (it.TryGetProperty("format", out JsonElement f))
                        p.Format = f.GetString() ?? string.Empty;
                    // A missing canRead also leaves CanRead null.
                    if (it.TryGetProperty("canRead", out JsonElement r))
                    {
                        // true/false 가 아니면 알 수 없음(null).
                        if (r.ValueKind == JsonValueKind.True)  p.CanRead = true;
                        else if (r.ValueKind == JsonValueKind.False) p.CanRead = false;
                        else                                      p.CanRead = null;  // Unknown
                    }
                    if (it.TryGetProperty("detail", out JsonElement d))
                        p.Detail = d.GetString() ?? string.Empty;

                    // 형식에 맞는 저장소 안내를 붙인다.
                    foreach (var m in ImageMagics)
                    {
                        // There is no break, so the last match wins. Formats in the table are
                        // unique.
                        var (fmt, _, store) = m;
                        if (fmt == p.Format) p.StoreHint = store;
                    }
                    list.Add(p);
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// 형식별 파일 머리글과 저장소 안내.
        /// </summary>
        public static readonly (string Format, byte[] Magic, string StoreHint)[] ImageMagics = new[]
        {
            ("webp", new byte[]
            {
                82, 73, 70, 70, 32, 0, 0, 0, 87, 69, 66, 80, 86, 80, 56, 32, // RIFF....WEBPVP8
            }, "Microsoft Store 「WebP Image Extensions」"),
            ("avif", new byte[]
            {
                0, 0, 0, 28, 102, 116, 121, 112, 97, 118, 105, 102, 0, 0, 0, 0, 97, 118, 105, 102, 109, 105, 102, 49, // ....ftypavif....avifmif1
            }, "Microsoft Store 「AV1 Video Extension」 + 「HEIF Image Extensions」"),
            ("heic", new byte[]
            {
                0, 0, 0, 24, 102, 116, 121, 112, 104, 101, 105, 99, 0, 0, 0, 0, 109, 105, 102, 49, 104, 101, 105, 99, // ....ftypheic....mif1heic
            }, "Microsoft Store 「HEIF Image Extensions」(+ HEVC Video Extensions)"),
            ("jxl", new byte[]
            {
                255, 10, // FF 0A codestream
            }, "윈도우 기본 JPEG XL 코덱(24H2 이상) 또는 별도 코덱"),
        };
    }
}

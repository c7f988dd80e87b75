/*
 * Reads little-endian integers out of a byte array and inflates a raw Deflate slice into memory
 * with a size cap. The integer readers do no bounds checks, so callers must run Need over the
 * range first. Inflate stops once the output exceeds the size the caller declares.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace DradeRa.Core.Formats.Alz
{
    // alz 읽기가 쓰는 낮은 수준의 바이트 도우미.
    internal static class KoreanArchiveBytes
    {
        internal const long MaxOneEntry = 2147483591L; // 메모리에 푸는 한 항목의 최대 크기 (2GB)
        internal const int MaxEntries = 2000000; // 목록은 항목마다 몫을 잡는다

        internal static void Need(byte[] data, long pos, long n, string kind)
        {
            // Comparing n with data.Length - pos avoids overflowing pos + n; with length 10, pos 8
            // and n 3, 3 > 2 throws.
            if (pos < 0 || n < 0 || pos > data.Length || n > data.Length - pos)
                throw new InvalidDataException(kind + " 파일이 끊겼습니다");
        }

        internal static int U16(byte[] data, int pos)
        {
            // The low byte comes first, so bytes 0x34, 0x12 give 0x1234.
            return data[pos] | (data[pos + 1] << 8);
        }

        internal static uint U32(byte[] data, int pos)
        {
            return (uint)(data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16) | (data[pos + 3] << 24));
        }

        internal static long UN(byte[] data, int pos, int n, string kind)
        {
            ulong v = 0;
            // Byte i lands at bit i*8, so n should stay at most 8.
            for (int i = 0; i < n; i++) v |= (ulong)data[pos + i] << (i * 8);
            // A value with the top bit set would turn negative as a long, so it is rejected.
            if (v > (ulong)long.MaxValue) throw new InvalidDataException(kind + " 파일이 망가졌습니다");
            return (long)v;
        }

        // 풀린 크기가 적힌 것(또는 한도)을 넘으면 곧바로 멈춘다 — 가짜 큰 크기를 적어
        // 압축 폭탄이 메모리를 잡지 못하게 막는다.
        internal static byte[] Inflate(byte[] data, int offset, int count, long expected, string kind, string name)
        {
            if (expected > MaxOneEntry)
                throw new NotSupportedException(kind + " 안의 항목이 2GB 를 넘어 럭스집이 메모리에 풀지 못합니다: " + name);

            using (var input = new MemoryStream(data, offset, count, writable: false))
            using (var inflater = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream((int)Math.Min(expected, 1 << 20)))
            {
                var chunk = new byte[81920];
                long total = 0;
                while (true)
                {
                    int n;
                    try
                    {
                        n = inflater.Read(chunk, 0, chunk.Length);
                    }
                    catch (InvalidDataException)
                    {
                        throw new InvalidDataException(kind + " 항목의 눌린 자료가 망가졌습니다: " + name);
                    }
                    if (n <= 0) break;
                    total += n;
                    // The check runs before Write, so output never holds more than expected bytes.
                    if (total > expected) throw new InvalidDataException(kind + " 항목이 적힌 크기보다 크게 풀립니다: " + name);
                    output.Write(chunk, 0, n);
                }
                return output.ToArray();
            }
        }
    }
}

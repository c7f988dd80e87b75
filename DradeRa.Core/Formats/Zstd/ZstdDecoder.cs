/*
 * Decodes a whole zstd array by draining ZstdReadStream in 1 MB reads into memory, then returns
 * the bytes.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.CompilerServices;
using DradeRa.Contracts;

namespace DradeRa.Core.Formats.Zstd;

/// <summary>
/// zstd 자료를 통째로 풀어 배열로 돌려주고, 1MB 마다 진행을 알립니다.
/// </summary>
public static class ZstdDecoder
{
    public static byte[] Decode(byte[] data)
    {
        using (var stream = new ZstdReadStream(data))
        {
            var output = new MemoryStream();
            byte[] scratch = new byte[1024 * 1024];
            long reported = 0;
            int read;
            while ((read = stream.Read(scratch, 0, scratch.Length)) > 0)
            {
                output.Write(scratch, 0, read);
                // Each report carries only the bytes since the previous one, so all reports add up
                // to the output length. The final report may be zero.
                if (output.Length - reported >= 1024 * 1024)
                {
                    Ops.DecodeProgress.Report(output.Length - reported);
                    reported = output.Length;
                }
            }

            Ops.DecodeProgress.Report(output.Length - reported);
            return output.ToArray();
        }
    }
}

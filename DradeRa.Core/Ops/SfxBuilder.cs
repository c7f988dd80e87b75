using System;
using System.IO;
using DradeRa.Core.Formats;

namespace DradeRa.Core.Ops
{
    /// <summary>
    /// 스스로 풀리는 파일 — [stub.exe][zip][trailer]. trailer 16B: zipOffset(Int64 LE) + magic "LUXSFX01"(ASCII).
    /// </summary>
    public static class SfxBuilder
    {
        /// <summary>
        /// These eight ASCII bytes fill the second half of the trailer. Changing them stops
        /// TryReadTrailer from recognising files built earlier.
        /// </summary>
        public const string Magic = "LUXSFX01";

        /// <summary>이 판에 담긴 앞머리 exe 를 읽는다</summary>
        public static byte[] StubBytes()
        {
            // The stub must be embedded under exactly this resource name. If it is missing, this
            // throws instead of returning an empty array.
            using var s = typeof(SfxBuilder).Assembly
                .GetManifestResourceStream("DradeRa.Core.sfxstub.exe");
            if (s is null)
                throw new InvalidOperationException(
                    "스스로 풀리는 파일의 앞머리가 이 판에 안 들어 있습니다");
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }

        /// <summary>stub 바이트 + zip 파일 → 출력 exe. 임시 파일에 쓴 뒤 바꿔 놓는다(WriteViaTemp)</summary>
        public static void Build(byte[] stub, string zipPath, string outExe)
        {
            // Accepts only a buffer of at least 64 bytes starting with "MZ". That is just a header
            // check, not a full exe check.
            if (stub is null || stub.Length < 64 || stub[0] != (byte)'M' || stub[1] != (byte)'Z')
                throw new ArgumentException("앞머리가 exe 가 아닙니다");
            if (!File.Exists(zipPath)) throw new FileNotFoundException();

            CompressOperation.WriteViaTemp(outExe, fs =>
            {
                fs.Write(stub, 0, stub.Length);
                using (var zipFs = new FileStream(zipPath, FileMode.Open, FileAccess.Read))
                    zipFs.CopyTo(fs);

                // The zip begins right after the stub. A 40,960-byte stub with a 1,000-byte zip
                // gives a 41,976-byte file with 40,960 in its trailer.
                long zipOffset = stub.Length;
                var trailer = new byte[16];
                Buffer.BlockCopy(BitConverter.GetBytes(zipOffset), 0, trailer, 0, 8);
                Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(Magic), 0, trailer, 8, 8);
                fs.Write(trailer, 0, 16);
            });
        }

        /// <summary>
        /// exe 끝의 trailer 를 읽어 zip 이 시작하는 자리를 얻는다.
        /// 표지가 맞지 않거나 자리가 파일 밖을 가리키면 false.
        /// </summary>
        public static bool TryReadTrailer(string exePath, out long zipOffset)
        {
            zipOffset = 0;
            try
            {
                var fi = new FileInfo(exePath);
                // Files shorter than the 16-byte trailer are rejected without opening them.
                if (fi.Length < 16) return false;
                using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read);
                fs.Seek(-16, SeekOrigin.End);
                var trailer = new byte[16];
                fs.Read(trailer, 0, 16);
                var magic = System.Text.Encoding.ASCII.GetBytes(Magic);
                for (int i = 0; i < 8; i++)
                    if (trailer[8 + i] != magic[i]) return false;
                zipOffset = BitConverter.ToInt64(trailer, 0);
                // 가리키는 자리가 stub 뒤, trailer 앞이어야 한다
                if (zipOffset <= 0 || zipOffset >= fi.Length - 16) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>TryReadTrailer 위에 zip 몸체 길이까지 알린다</summary>
        public static bool TryFindInnerZip(string exePath, out long zipOffset, out long zipLength)
        {
            zipLength = 0;
            if (!TryReadTrailer(exePath, out zipOffset)) return false;
            // The body lies between the offset and the trailer: 41,976 - 16 - 40,960 = 1,000
            // bytes. On failure both outputs are reset to 0.
            try { zipLength = new FileInfo(exePath).Length - 16 - zipOffset; }
            catch { return false; }
            if (zipLength <= 0) { zipOffset = 0; zipLength = 0; return false; }
            return true;
        }

        /// <summary>
        /// Looks at the extension only and never reads the file.
        /// </summary>
        public static bool LooksLikeExe(string path) =>
            !string.IsNullOrEmpty(path)
            && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// 스스로 풀리는 파일을 만들 수 없는 까닭을 알린다. 만들 수 있으면 null.
        /// </summary>
        public static string? Refusal(string? format, string? password, long volumeSize)
        {
            // The first failing rule decides the reason: the format, then the password, then the
            // volume size.
            if (format is null || !format.Equals("zip", StringComparison.OrdinalIgnoreCase)) return "스스로 풀리는 파일은 ZIP 으로만 만듭니다";
            if (!string.IsNullOrEmpty(password)) return "스스로 풀리는 파일에는 암호를 걸 수 없습니다 (받는 PC 의 윈도가 암호 걸린 ZIP 을 못 풉니다)";
            if (volumeSize > 0) return "스스로 풀리는 파일은 조각으로 나눌 수 없습니다";
            return null;
        }
    }
}

using System;
using System.IO;
using DradeRa.Core.Formats;

namespace DradeRa.Core.Ops
{
    /// <summary>
    /// 이름과 달리 속이 다른 형식인 파일을 머리 표식으로 짚어 낸다.
    /// LZMA 로 보이는 것은 다른 형식으로 치지 않는다
    /// </summary>
    internal static class VolumeNameSniff
    {
        /// <summary>
        /// Any missing file, read failure or exception gives false, so doubtful files are not
        /// treated as another format.
        /// </summary>
        internal static bool IsClearlyAnotherFormat(string path, string own)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                if (!File.Exists(path)) return false;
                var head = new byte[512];
                // 다른 프로그램이 쓰고 있어도 읽을 수 있게 연다
                var n = 0;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Read may return fewer bytes than asked, so this loops until 512 bytes or end
                    // of file.
                    while (n < head.Length)
                    {
                        var r = fs.Read(head, n, head.Length - n);
                        if (r <= 0) break;
                        n += r;
                    }
                }
                // The buffer is trimmed so FormatSniffer.Guess sees only bytes actually read from
                // a short file.
                if (n < head.Length) Array.Resize(ref head, n);
                var kind = FormatSniffer.Guess(head);
                // An empty guess, a guess equal to own, or "LZMA" all count as not another format.
                return kind.Length != 0
                    && !string.Equals(kind, own, StringComparison.Ordinal)
                    && !string.Equals(kind, "LZMA", StringComparison.Ordinal);
            }
            catch { return false; }
        }
    }
}

using System.IO.Compression;
using System.Text;

namespace DradeRa.SfxStub;

/// <summary>
/// 스스로 풀리는 파일의 앞머리 — [stub.exe][zip][trailer]. 제 파일 끝 trailer 16B(zipOffset Int64 LE + "LUXSFX01")로
/// zip 을 찾아 exe 옆, exe 이름(.exe 뺀)의 폴더에 푼다. 윈도에 이미 있는 System.IO.Compression 만 쓴다.
/// </summary>
internal static class Program
{
    private static int Main()
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        string self = typeof(Program).Assembly.Location;
        try
        {
            using var file = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read);
            var trailer = new byte[16];
            long zipOffset = 0;
            if (file.Length >= 16)
            {
                file.Seek(-16, SeekOrigin.End);
                if (file.Read(trailer, 0, 16) == 16 && Encoding.ASCII.GetString(trailer, 8, 8) == "LUXSFX01")
                    zipOffset = BitConverter.ToInt64(trailer, 0);
            }
            // 가리키는 자리가 stub 뒤, trailer 앞이어야 한다
            if (zipOffset <= 0 || zipOffset >= file.Length - 16)
            {
                Console.Error.WriteLine("풀 묶음이 붙어 있지 않은 파일입니다: " + self);
                return 2;
            }

            string folder = Path.Combine(Path.GetDirectoryName(self)!, Path.GetFileNameWithoutExtension(self));
            using (var zip = new ZipArchive(new ZipWindow(file, zipOffset, file.Length - 16 - zipOffset), ZipArchiveMode.Read))
                foreach (var entry in zip.Entries)
                {
                    string path = Path.Combine(folder, entry.FullName);
                    if (entry.FullName.EndsWith("/")) { Directory.CreateDirectory(path); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    using (var from = entry.Open())
                    using (var to = new FileStream(path, FileMode.Create, FileAccess.Write))
                        from.CopyTo(to);
                    File.SetLastWriteTime(path, entry.LastWriteTime.DateTime);
                }
            Console.WriteLine("풀었습니다: " + folder);
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("풀지 못했습니다: " + e.Message);
            return 1;
        }
    }
}

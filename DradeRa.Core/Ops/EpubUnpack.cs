using DradeRa.Core.Documents;
using DradeRa.Core.Formats.Zip;

namespace DradeRa.Core.Ops;

/// <summary>
/// 전자책(EPUB)의 그림을 읽는 차례대로(표지가 있으면 맨 앞) 꺼낸다 — 만화책(CBZ) 한 통으로, 또는 폴더에 낱장으로.
/// 그림은 다시 짜지 않고, 이름은 차례 번호(001.jpg …)로 붙인다.
/// </summary>
public static class EpubUnpack
{
    public static EpubUnpackResult ToCbz(string epubPath, string cbzPath)
    {
        var result = Read(epubPath, out var pictures);
        if (pictures == null) return result;
        var items = new List<ZipSourceItem>();
        for (int i = 0; i < pictures.Count; i++)
            items.Add(new ZipSourceItem { EntryName = NameOf(i, pictures), Data = pictures[i].Data, LastModified = new DateTime(1980, 1, 1) });
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(cbzPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var file = new FileStream(cbzPath, FileMode.Create, FileAccess.Write))
                ZipArchiveWriter.Create(file, items, new ZipWriterOptions { Level = 0, FastArchiving = true });
            result.Bytes = new FileInfo(cbzPath).Length;
        }
        catch (Exception ex) { return new EpubUnpackResult { Error = "만화책을 쓰지 못했습니다: " + ex.Message }; }
        result.Ok = true;
        return result;
    }

    public static EpubUnpackResult ToFolder(string epubPath, string folder)
    {
        var result = Read(epubPath, out var pictures);
        if (pictures == null) return result;
        try
        {
            Directory.CreateDirectory(folder);
            for (int i = 0; i < pictures.Count; i++)
            {
                var path = Path.Combine(folder, NameOf(i, pictures));
                if (File.Exists(path)) result.Overwritten++;
                File.WriteAllBytes(path, pictures[i].Data);
                result.Bytes += pictures[i].Data.Length;
            }
        }
        catch (Exception ex) { return new EpubUnpackResult { Error = "그림을 쓰지 못했습니다: " + ex.Message }; }
        result.Ok = true;
        return result;
    }

    private static EpubUnpackResult Read(string epubPath, out List<EpubPicture>? pictures)
    {
        pictures = null;
        var bag = ZipEntryBag.ReadFile(epubPath);
        if (!bag.Ok) return new EpubUnpackResult { Error = "전자책을 읽지 못했습니다: " + (bag.Error ?? "묶음이 아닙니다") };
        var images = EpubImages.Read(bag.Entries);
        if (!images.Ok) return new EpubUnpackResult { Error = images.Error, Unreferenced = images.Unreferenced };
        pictures = images.Pictures;
        return new EpubUnpackResult { PageCount = pictures.Count, Unreferenced = images.Unreferenced };
    }

    private static string NameOf(int index, List<EpubPicture> pictures) =>
        (index + 1).ToString(pictures.Count >= 1000 ? "D4" : "D3", System.Globalization.CultureInfo.InvariantCulture) + pictures[index].Extension;
}

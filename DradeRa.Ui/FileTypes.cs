using DradeRa.Core.Io;
using DradeRa.Core.Ops;
using DradeRa.Core.Shell;

namespace DradeRa.Ui;

/// <summary>
/// 파일 이름으로 본 종류와, 종류마다 옆 칸에 제안할 일. 압축 확장자는 셸 등록
/// (<see cref="ShellRegistration.Extensions"/>)과 같은 목록이고, 그림 · 영상 · 오디오 · 문서도
/// 셸 메뉴를 거는 확장자에 앱이 따로 읽는 것을 더했습니다. 일의 id 는 <see cref="SuggestedAction.IconFor"/> 의 것입니다.
/// </summary>
public static class FileTypes
{
    private static readonly string[] ImageExt = { ".jpg", ".jpeg", ".jfif", ".png", ".webp", ".avif", ".bmp", ".gif", ".tif", ".tiff" };
    private static readonly string[] VideoExt = { ".mp4", ".mkv", ".avi", ".mov", ".webm", ".wmv", ".flv", ".m4v", ".ts" };
    private static readonly string[] AudioExt = { ".mp3", ".m4a", ".wav", ".flac", ".aac", ".ogg" };
    private static readonly string[] DocumentExt = { ".hwpx", ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp", ".epub", ".txt", ".md", ".csv", ".log" };

    /// <summary>압축 형식인 줄은 알지만 럭스집이 열지 못하는 것 — 확장자, 이름, 7-Zip 으로 열리는지.</summary>
    private static readonly (string Ext, string Name, bool SevenZipOpens)[] Unopenable =
    {
        (".arj", "ARJ", true), (".cab", "CAB", true), (".lzh", "LZH", true), (".lha", "LZH", true),
        (".iso", "ISO", true), (".wim", "WIM(윈도 이미지)", true), (".z", "유닉스 compress(.Z)", true),
        (".lz", "LZIP(.lz)", false), (".lz4", "LZ4(.lz4)", false), (".br", "Brotli(.br)", false), (".ace", "ACE", false),
    };

    /// <summary>일의 id 와 칸에 보일 이름.</summary>
    private static readonly Dictionary<string, string> ActionLabels = new(StringComparer.Ordinal)
    {
        ["extract.here"] = "여기서 풀기", ["extract.folder"] = "폴더에 풀기", ["extract.selected"] = "고른 것만 풀기",
        ["archive.test"] = "무결성 검사", ["archive.info"] = "압축파일 정보", ["archive.editentry"] = "열어서 고치기",
        ["archive.add"] = "파일 더하기", ["archive.remove"] = "고른 것 지우기", ["archive.rename"] = "이름 바꾸기",
        ["archive.tozip"] = "ZIP 으로 바꾸기", ["archive.to7z"] = "7Z 로 바꾸기", ["archive.create"] = "압축하기",
        ["file.hash"] = "지문(해시) 보기", ["file.info"] = "파일 정보", ["file.rename"] = "이름 한꺼번에 바꾸기",
        ["file.duplicates"] = "겹친 파일 찾기", ["file.fixdate"] = "찍은 날짜로 시각 맞추기",
        ["image.jpg"] = "JPG 로 바꾸기", ["image.png"] = "PNG 로 바꾸기", ["image.webp"] = "WebP 로 바꾸기",
        ["image.resize"] = "크기 바꾸기", ["image.shrink"] = "용량 줄이기", ["image.rotate"] = "돌리기",
        ["image.avif"] = "AVIF 로 바꾸기", ["image.topdf"] = "PDF 로 묶기", ["image.toepub"] = "EPUB 으로 묶기",
        ["pdf.pages"] = "쪽 손질", ["pdf.merge"] = "합치기", ["pdf.split"] = "나누기", ["pdf.toimage"] = "그림으로 바꾸기",
        ["pdf.images"] = "그림 뽑기", ["pdf.shrink"] = "용량 줄이기", ["pdf.pick"] = "쪽 골라 뽑기", ["pdf.rotate"] = "돌리기",
        ["pdf.reverse"] = "쪽 차례 뒤집기", ["pdf.removefirst"] = "첫 쪽 지우기", ["pdf.removelast"] = "끝 쪽 지우기",
        ["pdf.numbers"] = "쪽 번호 넣기", ["pdf.mark"] = "워터마크 넣기", ["pdf.redact"] = "가리기",
        ["pdf.compare"] = "두 PDF 견주기", ["pdf.info"] = "PDF 정보",
        ["media.detail"] = "빠른 설정", ["video.mp4"] = "MP4 로 바꾸기", ["video.audio"] = "오디오만 뽑기 (MP3)",
        ["video.frames"] = "장면 그림 뽑기", ["video.subtitle"] = "자막 뽑기", ["audio.convert"] = "MP3 로 바꾸기",
        ["media.up"] = "위로", ["media.down"] = "아래로",
        ["doc.totxt"] = "글자만 뽑기", ["doc.topdf"] = "PDF 로 바꾸기",
        ["epub.meta"] = "책 정보 고치기", ["epub.cover"] = "표지 바꾸기", ["epub.replace"] = "글 바꾸기", ["epub.tocbz"] = "만화책(CBZ)으로",
        ["pdf.lock"] = "암호 걸기", ["pdf.unlock"] = "암호 풀기", ["pdf.clean"] = "문서 정보 지우기", ["pdf.stamp"] = "도장 찍기",
        ["pdf.flatten"] = "그림으로 굳히기", ["pdf.ocr"] = "글자 읽기 (OCR)", ["pdf.tocbz"] = "만화책(CBZ)으로",
        ["image.ocr"] = "글자 읽기 (OCR)", ["comic.make"] = "만화책(CBZ)으로 묶기", ["comic.topdf"] = "PDF 로 엮기",
        ["video.cut"] = "구간 자르기", ["video.encode"] = "영상 · 오디오 바꾸기 창", ["archive.repair"] = "부서진 ZIP 살리기",
        ["file.trashdupes"] = "겹친 것 휴지통으로", ["file.renameundo"] = "이름 되돌리기",
    };

    /// <summary>전자책(.epub) 하나에 더하는 책의 일.</summary>
    private static readonly string[] BookIds = { "epub.meta", "epub.cover", "epub.replace", "epub.tocbz" };

    /// <summary>파일 하나에만 하는 일 — 여럿을 놓으면 제안하지 않습니다(연 압축파일 하나를 풀고 검사하는 일, PDF · 영상 하나의 손질).</summary>
    private static readonly string[] OneFileOnly =
        { "extract.here", "extract.folder", "archive.test", "pdf.lock", "pdf.clean", "pdf.stamp", "pdf.flatten", "pdf.ocr", "pdf.tocbz", "video.cut" };

    /// <summary>
    /// 이름으로 본 종류. 조각 번호(.001)는 떼고 보고, zip · rar 의 조각 이름(.z01 · .r00)은 압축파일입니다.
    /// 열지 못하는 압축 형식도 압축파일로 칩니다.
    /// </summary>
    public static FileKind KindOf(string path)
    {
        string name = (path ?? string.Empty).Trim().ToLowerInvariant();
        if (ArchiveBytes.LooksLikeVolumeName(name)) name = name[..^4];
        if (ArchiveBytes.LooksLikeZipPartName(name) || RarExtract.IsRarName(name)) return FileKind.Archive;
        string ext = Extension(name);
        if (ext.Length == 0) return FileKind.Other;
        if (Array.IndexOf(ShellRegistration.Extensions, ext) >= 0 || ext == ".tbz" || IsUnopenable(ext)) return FileKind.Archive;
        if (Array.IndexOf(ImageExt, ext) >= 0) return FileKind.Image;
        if (Array.IndexOf(VideoExt, ext) >= 0) return FileKind.Video;
        if (Array.IndexOf(AudioExt, ext) >= 0) return FileKind.Audio;
        if (ext == ".pdf") return FileKind.Pdf;
        if (Array.IndexOf(DocumentExt, ext) >= 0) return FileKind.Document;
        return FileKind.Other;
    }

    /// <summary>압축 형식인 줄은 알지만 럭스집이 열지 못하는 이름인지.</summary>
    public static bool IsArchiveWeCannotOpen(string path) => IsUnopenable(Extension((path ?? string.Empty).Trim().ToLowerInvariant()));

    /// <summary>열지 못하는 까닭 한 줄 — 7-Zip 으로 열리는 형식이면 그 말을 덧붙입니다.</summary>
    public static string CannotOpenText(string path)
    {
        string ext = Extension((path ?? string.Empty).Trim().ToLowerInvariant());
        foreach (var (e, name, sevenZip) in Unopenable)
        {
            if (e == ext) return name + " 압축파일은 럭스집이 열지 못합니다" + (sevenZip ? " (7-Zip 으로 열 수 있습니다)" : string.Empty);
        }

        return "열지 못하는 형식입니다";
    }

    /// <summary>한 종류의 파일에 제안할 일. 첫 줄이 Enter 로 고르는 일입니다.</summary>
    public static List<SuggestedAction> ActionsFor(FileKind kind) => Make(IdsFor(kind));

    /// <summary>
    /// 끌어다 놓은 것에 제안할 일 — 한 종류의 파일이면 그 종류의 일(EPUB 하나면 책의 일을 더하고, 여럿이면
    /// 하나에만 하는 일은 빼고), 폴더가 있거나 여러 종류가 섞였으면 묶고 가리는 일(이름 바꾸기는 파일이 있을 때만).
    /// </summary>
    public static List<SuggestedAction> SuggestForDrop(List<string> files, List<string> folders)
    {
        if (files.Count == 0 && folders.Count == 0) return new List<SuggestedAction>();
        if (folders.Count > 0)
            return files.Count > 0 ? Make("archive.create", "file.duplicates", "file.rename", "comic.make") : Make("archive.create", "file.duplicates", "comic.make");

        FileKind kind = KindOf(files[0]);
        if (files.Exists(f => KindOf(f) != kind)) return Make("archive.create", "file.hash", "file.rename", "file.duplicates");
        var ids = new List<string>(IdsFor(kind));
        if (files.Count == 1 && Extension(files[0].ToLowerInvariant()) == ".epub") ids.AddRange(BookIds);
        if (files.Count > 1)
        {
            ids.RemoveAll(id => Array.IndexOf(OneFileOnly, id) >= 0);
            ids.Add("file.duplicates");
        }
        return Make(ids.ToArray());
    }

    /// <summary>
    /// 연 압축파일에 제안할 일. 이름으로는 못 알아본 것이면 고치지 않고, 그 파일 자체를 압축할 수 있게 둡니다.
    /// 전자책(.epub)이면 책의 일을, 만화책(.cbz)이면 PDF 로 엮는 일을 더합니다.
    /// </summary>
    public static List<SuggestedAction> ActionsForOpenedArchive(bool openedByContentOnly, string path)
    {
        var ids = new List<string>(openedByContentOnly
            ? new[] { "extract.here", "extract.folder", "extract.selected", "archive.test", "archive.info", "archive.tozip", "archive.to7z",
                "archive.create", "file.hash" }
            : new[] { "extract.here", "extract.folder", "extract.selected", "archive.test", "archive.info", "archive.editentry", "archive.add",
                "archive.remove", "archive.rename", "archive.tozip", "archive.to7z", "file.hash" });
        string ext = Extension((path ?? string.Empty).ToLowerInvariant());
        if (ext == ".epub") ids.AddRange(BookIds);
        if (ext == ".cbz") ids.Add("comic.topdf");
        return Make(ids.ToArray());
    }

    /// <summary>앞선 일이 끝난 뒤에야 할 수 있는 일 하나 — 겹친 파일을 찾은 뒤의 휴지통 보내기, 이름을 바꾼 뒤의 되돌리기, 못 연 ZIP 살리기.</summary>
    public static SuggestedAction ActionAfter(string id) => Make(id)[0];

    private static string[] IdsFor(FileKind kind) => kind switch
    {
        FileKind.Archive => new[] { "extract.here", "extract.folder", "archive.test", "archive.info", "archive.tozip", "archive.to7z", "file.hash" },
        FileKind.Image => new[] { "image.jpg", "image.png", "image.webp", "image.avif", "image.resize", "image.shrink", "image.rotate", "image.topdf",
            "image.toepub", "image.ocr", "comic.make", "file.fixdate", "file.rename", "archive.create", "file.info" },
        FileKind.Pdf => new[] { "pdf.pages", "pdf.merge", "pdf.split", "pdf.toimage", "pdf.images", "pdf.shrink", "pdf.pick", "pdf.rotate",
            "pdf.reverse", "pdf.removefirst", "pdf.removelast", "pdf.numbers", "pdf.mark", "pdf.redact", "pdf.compare", "pdf.info",
            "pdf.lock", "pdf.unlock", "pdf.clean", "pdf.stamp", "pdf.flatten", "pdf.ocr", "pdf.tocbz", "archive.create" },
        FileKind.Video => new[] { "media.detail", "video.mp4", "video.audio", "video.frames", "video.subtitle", "video.cut", "video.encode", "media.up",
            "media.down", "file.info" },
        FileKind.Audio => new[] { "media.detail", "audio.convert", "video.encode", "media.up", "media.down", "file.info" },
        FileKind.Document => new[] { "doc.totxt", "doc.topdf", "archive.create", "file.info" },
        _ => new[] { "archive.create", "file.hash", "file.rename", "file.info" },
    };

    private static List<SuggestedAction> Make(params string[] ids)
    {
        var actions = new List<SuggestedAction>(ids.Length);
        for (int i = 0; i < ids.Length; i++)
            actions.Add(new SuggestedAction { Id = ids[i], Label = ActionLabels[ids[i]], Primary = i == 0, Available = true });
        return actions;
    }

    private static bool IsUnopenable(string ext) => Array.Exists(Unopenable, u => u.Ext == ext);

    /// <summary>소문자 이름의 확장자 — 폴더 구분이 섞여도 마지막 이름에서만 봅니다.</summary>
    private static string Extension(string lower)
    {
        int slash = Math.Max(lower.LastIndexOf('/'), lower.LastIndexOf('\\'));
        int dot = lower.LastIndexOf('.');
        return dot > slash ? lower[dot..] : string.Empty;
    }
}

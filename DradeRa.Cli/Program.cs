using System.Globalization;
using System.IO.Enumeration;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;
using DradeRa.Ui;

namespace DradeRa.Cli;

/// <summary>
/// dradera — 명령줄 입구. 첫 낱말로 명령을 가르고, 나머지를 칸(-이름:값)과 파일로 나눠 명령에 넘긴다.
/// 끝 코드는 7-Zip 을 따른다: 0 이상 없음 · 1 일부 실패 · 2 못 읽음 · 7 명령줄이 틀림 · 8 그만둠.
/// </summary>
public static class Program
{
    // 값을 받는 칸·숫자 칸·값 없는 칸. 여기 없는 칸은 틀린 명령줄이다.
    const string TextOptions = " o p fmt fmt-img lang pages area font text title author cover find replace preset overwrite ";
    const string NumberOptions = " cp level q w h deg every max track ";
    const string FlagOptions = " flip-h flip-v ";

    const string Usage = """
        dradera — 압축·PDF·문서·미디어를 한곳에서 다룹니다
        쓰는 법: dradera 명령 파일… [-칸:값…]

        압축파일
          a 새.zip 파일·폴더…       만들기 (.zip .7z .tar .tar.gz .tgz .tar.bz2 .tar.xz .tar.zst .gz .bz2 .xz .zst)
                                     [-fmt:zip|7z|tar|tgz|tbz2|txz|tzst|gz|bz2|xz|zst|sfx] [-p:암호] [-level:0-9]
          l 압축파일 [이름틀…]      목록 (보기: *.txt)  [-p:암호] [-cp:949]
          t 압축파일                검사  [-p:암호] [-cp:949]
          x 압축파일                폴더째 풀기  [-o:풀곳] [-p:암호] [-cp:949] [-overwrite:overwrite|skip|rename]
          e 압축파일                폴더 없이 한곳에 풀기  (x 와 같은 칸)
          convert 압축파일 -fmt:zip|7z|tgz|tzst|txz|tbz2|tar  [-o:새이름] [-p:암호]
          repair 망가진.zip  [-o:살린것.zip]
          rename 파일…  [-by:방법] [-new:이름] [-start:1] [-digits:3] [-pattern:] [-case:] [-find:] [-replace:] [-regex]
                        [-ext-lower] [-no-tidy] [-sep:] [-cut-front:N] [-cut-back:N] [-prefix:] [-suffix:] [-dry]
          rename-undo               마지막 이름 바꾸기 되돌리기
        PDF
          pdf-merge 가.pdf 나.pdf… -o:합친.pdf
          pdf-extract · pdf-pick · pdf-remove · pdf-reorder  문서.pdf -o:결과.pdf -pages:1-3,7
          pdf-rotate 문서.pdf -o:결과.pdf -deg:90 [-pages:1,3]
          pdf-reverse · pdf-clean · pdf-shrink · pdf-images  문서.pdf -o:결과
          pdf-lock 문서.pdf -o:잠근.pdf -p:암호       pdf-unlock 잠긴.pdf -p:암호 [-o:푼것.pdf]
          pdf-numbers 문서.pdf -o:결과.pdf [-font:글꼴.ttf]
          pdf-mark 문서.pdf -o:결과.pdf -text:대외비 [-font:글꼴.ttf] [-preset:mark.diagonal|mark.center|mark.tile|mark.corner|mark.top]
          pdf-stamp 문서.pdf 도장.jpg -o:결과.pdf      pdf-redact 문서.pdf -o:결과.pdf -area:쪽,왼쪽,아래,오른쪽,위[;…]
          pdf-compare 가.pdf 나.pdf [-o:보고서.txt]    pdf-ocr 스캔본.pdf [-o:글자.txt] [-fmt-img:ko]
          pdf-info 문서.pdf…
        그림
          img-info 그림…      img-convert 그림… -o:폴더 -fmt-img:png [-q:90]
          img-resize 그림… -o:폴더 -w:1920 [-h:1080]     img-rotate 그림… -o:폴더 -deg:90 [-flip-h] [-flip-v]
          img-shrink 그림… -o:폴더 [-preset:shrink.mail|shrink.keep]     img-topdf 그림·폴더 -o:묶음.pdf
          img-ocr 그림… [-o:글자.txt] [-fmt-img:ko]
        만화·전자책
          cbz 그림폴더 -o:만화.cbz        cbz-topdf 만화.cbz -o:만화.pdf      pdf-tocbz 만화.pdf -o:만화.cbz
          img-toepub 그림폴더 -o:책.epub [-title:제목] [-author:지은이]
          epub-tocbz 책.epub -o:만화.cbz  epub-toimg 책.epub -o:그림폴더
          epub-meta 책.epub -o:고친.epub [-title:] [-author:]   epub-cover 책.epub -o:새책.epub -cover:표지.jpg
          epub-replace 책.epub -o:고친.epub -find:틀린말 -replace:맞는말
        문서
          doc-text 문서… [-o:폴더]        doc-topdf 글.txt… [-o:폴더] [-font:글꼴.ttf]
        소리·영상 (ffmpeg)
          media-info 파일…      media-convert 영상 -o:새.mp4 [-q:23] [-w:1280]     media-audio 영상 -o:소리.m4a
          media-frames 영상 -o:폴더 [-every:1] [-max:0]    media-sub 영상 -o:자막.srt [-track:0]    media-tool
        caps                이 PC 가 되는 것
        """;

    static List<string> Wanted = new();

    public static int Main(string[] args)
    {
        ConsoleUtf8.Apply();
        args = CliCancel.TakeSelfCancel(args);
        int code = Run(args);
        PackedCommands.PrintNotes(args, code);
        return code;
    }

    static int Run(string[] args)
    {
        if (args.Length == 0 || args[0] == "help")
        {
            Console.WriteLine(Usage);
            return 0;
        }

        string word = args[0];
        if (ToolCommands.IsToolCommand(word)) return ToolCommands.Run(args);
        if (word == "caps") return CapsCommand.Run();

        var inputs = new List<string>();
        var o = new Dictionary<string, string>();
        for (int i = 1; i < args.Length; i++)
        {
            string a = args[i];
            if (a.Length < 2 || a[0] != '-')
            {
                inputs.Add(a);
                continue;
            }
            int colon = a.IndexOf(':');
            string name = colon < 0 ? a[1..] : a[1..colon];
            string value = colon < 0 ? string.Empty : a[(colon + 1)..];
            bool flag = FlagOptions.Contains(" " + name + " ");
            bool number = NumberOptions.Contains(" " + name + " ");
            if (flag != colon < 0 || !flag && !number && !TextOptions.Contains(" " + name + " "))
                return Bad("모르는 칸입니다: " + a);
            if (number && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return Bad("숫자가 아닙니다: " + a);
            o[name] = value;
        }

        string? Text(string name) => o.GetValueOrDefault(name);
        int Int(string name, int fallback = 0) => o.TryGetValue(name, out var v) ? (int)double.Parse(v, CultureInfo.InvariantCulture) : fallback;
        string? output = Text("o");

        if (ImageCommands.IsImageCommand(word))
            return ImageCommands.Run(word, inputs, output ?? string.Empty, Text("fmt-img") ?? Text("lang") ?? string.Empty,
                Int("q"), Int("w"), Int("h"), Int("deg"), o.ContainsKey("flip-h"), o.ContainsKey("flip-v"), Text("preset"));
        if (word == "pdf-ocr") return PdfOcrCommand.Run(inputs, output, Text("fmt-img") ?? Text("lang"));
        if (PdfCommands.IsPdfCommand(word))
            return PdfCommands.Run(word, inputs, output,
                Text(word == "pdf-redact" ? "area" : word == "pdf-mark" ? "preset" : "pages"),
                Int("deg"), Text("p"), Text("font"), Text("text"));
        if (ComicCommands.IsComicCommand(word))
            return word switch
            {
                "cbz" => ComicCommands.RunMakeCbz(inputs, output),
                "cbz-topdf" => ComicCommands.RunCbzToPdf(inputs, output),
                "pdf-tocbz" => ComicCommands.RunPdfToCbz(inputs, output),
                "img-toepub" => ComicCommands.RunMakeEpub(inputs, output, Text("title"), Text("author")),
                "epub-tocbz" => ComicCommands.RunEpubToCbz(inputs, output),
                _ => ComicCommands.RunEpubToImages(inputs, output),
            };
        if (DocCommands.IsDocCommand(word))
            return word switch
            {
                "doc-topdf" => DocCommands.RunDocToPdf(inputs, output, Text("font")),
                "epub-meta" => DocCommands.RunEpubMeta(inputs, output, Text("title"), Text("author")),
                "epub-cover" => DocCommands.RunEpubCover(inputs, output, Text("cover")),
                "epub-replace" => DocCommands.RunEpubReplace(inputs, output, Text("find"), Text("replace")),
                _ => DocCommands.Run(word, inputs, output),
            };
        if (MediaCommands.IsMediaCommand(word))
            return MediaCommands.Run(word, inputs, output ?? string.Empty, Int("q"), Int("w"));
        if (MediaExtraCommands.IsMediaExtraCommand(word))
            return MediaExtraCommands.Run(word, inputs, output ?? string.Empty,
                o.TryGetValue("every", out var every) ? double.Parse(every, CultureInfo.InvariantCulture) : 1.0,
                Int("max"), Int("track"));
        if (word is not ("a" or "l" or "t" or "x" or "e"))
            return Bad("모르는 명령입니다: " + word + " (dradera help 로 명령을 볼 수 있습니다)");

        if (inputs.Count == 0) return Bad("압축파일을 적어 주세요");
        string archive = inputs[0];
        if (word == "a") return Create(archive, inputs.GetRange(1, inputs.Count - 1), Text("fmt"), Text("p"), Int("level", 5));
        if (word == "l")
        {
            Wanted = inputs.GetRange(1, inputs.Count - 1);
            return List(archive, Int("cp"), Text("p"));
        }
        if (inputs.Count > 1) return Bad("압축파일을 하나만 적어 주세요");
        if (word == "t") return Test(archive, Int("cp"), Text("p"));
        ExtractOverwrite? overwrite = Text("overwrite") switch
        {
            null or "overwrite" => ExtractOverwrite.Overwrite,
            "skip" => ExtractOverwrite.Skip,
            "rename" => ExtractOverwrite.KeepBoth,
            _ => null,
        };
        if (overwrite is null) return Bad("모르는 덮어쓰기 방식입니다 (overwrite · skip · rename): " + Text("overwrite"));
        return Extract(archive, word == "x", output, Int("cp"), Text("p"), overwrite.Value);
    }

    /// <summary>만들기 — tar 계열·한 파일 누름은 제 명령에, zip·7z 는 압축 작업에 맡긴다.</summary>
    static int Create(string archive, List<string> sources, string? format, string? password, int level)
    {
        if (sources.Count == 0) return Bad("넣을 파일이나 폴더를 지정해 주세요");
        var forced = format switch
        {
            "tgz" or "gz" => PackedStream.Packing.Gzip,
            "tbz2" or "bz2" => PackedStream.Packing.Bzip2,
            "txz" or "xz" => PackedStream.Packing.Xz,
            "tzst" or "zst" => PackedStream.Packing.Zstd,
            _ => PackedStream.Packing.None,
        };
        bool tar = format is "tar" or "tgz" or "tbz2" or "txz" or "tzst" || format is null && TarCommands.LooksLikeTar(archive);
        bool packed = format is "gz" or "bz2" or "xz" or "zst" || format is null && !tar && PackedCommands.LooksLikeSinglePacked(archive);
        if ((tar || packed) && password is not null)
            return Bad("이 형식에는 암호를 걸 수 없습니다 — 암호는 .zip 이나 .7z 에만 겁니다");
        if (tar) return TarCommands.RunCreate(archive, sources, format is null ? PackedStream.PackingOf(archive) : forced, level);
        if (packed) return PackedCommands.RunCreate(archive, sources, forced, level);

        CompressResult result = CompressOperation.Run(new CompressRequest
        {
            ArchivePath = archive,
            Sources = sources,
            Format = format ?? Path.GetExtension(archive).TrimStart('.'),
            Level = level,
            Password = password,
        }, CliCancel.Progress, CliCancel.Token);
        if (CreateSay.NotMade(result) is { } refused) return refused;
        Console.WriteLine("만들었습니다: " + archive);
        Console.WriteLine("담은 항목: {0}개 · {1}바이트 → {2}바이트", result.Written,
            result.TotalUncompressed.ToString("N0", CultureInfo.InvariantCulture),
            result.TotalCompressed.ToString("N0", CultureInfo.InvariantCulture));
        return CreateSay.Tail(result, false);
    }

    /// <summary>목록 — 알집·EGG·tar 계열·한 파일 누름은 제 명령이, 나머지(zip·7z·rar…)는 화면과 같은 열기로 적는다.</summary>
    static int List(string archive, int codePage, string? password)
    {
        if (KoreanCommands.LooksLikeKorean(archive)) return KoreanCommands.RunList(archive);
        if (TarCommands.LooksLikeTar(archive)) return TarCommands.RunList(archive);
        if (PackedCommands.LooksLikeSinglePacked(archive)) return PackedCommands.RunList(archive);

        ArchiveSession s = ArchiveSession.Open(archive, codePage, password);
        if (s.Error is not null)
        {
            Console.WriteLine("읽지 못했습니다: {0}", Labels.ErrorText(s.Error));
            return 2;
        }
        Console.WriteLine("압축파일: {0}", archive);
        Console.WriteLine("형식: {0}", s.KindLabel);
        Console.WriteLine("항목: {0}개", s.Entries.Count.ToString(CultureInfo.InvariantCulture));
        Console.WriteLine();
        Console.WriteLine("             원래 크기      압축 크기  이름");
        Console.WriteLine("----------------------------------------------------------------------");
        long total = 0;
        int files = 0, folders = 0;
        foreach (ArchiveEntryInput e in s.Entries)
        {
            if (!ListWanted(e.Path)) continue;
            if (e.IsDirectory) folders++;
            else { files++; total += e.Size; }
            Console.WriteLine("{0,14}{1,14}  {2}", e.IsDirectory ? "-" : e.SizeUnknown ? "?" : e.Size.ToString("N0", CultureInfo.InvariantCulture),
                e.IsDirectory ? "-" : e.CompressedSize.ToString("N0", CultureInfo.InvariantCulture), e.Path);
        }
        Console.WriteLine();
        Console.WriteLine("합계: {0}바이트 · 폴더 {1}개 · 파일 {2}개", total.ToString("N0", CultureInfo.InvariantCulture), folders, files);
        foreach (string note in s.Notes) Console.WriteLine(note);
        if (s.Kind == ArchiveKind.Zip && !s.IsSelfExtracting)
        {
            using Stream zip = ArchiveBytes.OpenZip(archive);
            ZipNameNotes.PrintHintAfterList(ZipArchiveReader.ReadDirectory(zip, codePage).Encoding, s.Entries.Count);
        }
        return 0;
    }

    /// <summary>검사 — tar 계열·한 파일 누름은 제 명령이, 나머지는 화면의 검사와 같은 길로.</summary>
    static int Test(string archive, int codePage, string? password)
    {
        if (TarCommands.LooksLikeTar(archive)) return TarCommands.RunTest(archive);
        if (PackedCommands.LooksLikeSinglePacked(archive)) return PackedCommands.RunTest(archive);
        if (!File.Exists(TestPlan.EntryOf(archive)))
        {
            Console.WriteLine("파일을 찾을 수 없습니다: " + archive);
            return 2;
        }
        TestOutcome said = TestRunner.Run(archive, codePage, password, CliCancel.Progress!, CliCancel.Token);
        Console.WriteLine(said.Sentence);
        return said.ExitCode;
    }

    /// <summary>풀기 — x 는 폴더째, e 는 폴더 없이 한곳에.</summary>
    static int Extract(string archive, bool preservePaths, string? output, int codePage, string? password, ExtractOverwrite overwrite)
    {
        ExtractResult r = ExtractOperation.Run(new ExtractRequest
        {
            ArchivePath = archive,
            DestinationRoot = output ?? ".",
            PreservePaths = preservePaths,
            Password = password,
            ForcedCodePage = codePage,
            Overwrite = overwrite,
        }, CliCancel.Progress, CliCancel.Token);
        Console.WriteLine(ExtractSummary.Render(r, archive));
        ZipNameNotes.PrintAfterExtract(r.NameEncoding, r.TotalCount);
        ZipNameNotes.PrintWillRename(ZipNameNotes.WillRenameOf(r));
        LinkNotes.PrintCopies(r);
        return r.Cancelled ? 8 : r.Error is not null ? 2 : r.FailCount > 0 ? 1 : 0;
    }

    static int Bad(string line)
    {
        Console.WriteLine(line);
        return 7;
    }

    /// <summary>l 의 이름틀(*.txt …)에 드는 이름인지 — 틀이 없으면 다 든다. 경로 전체나 끝 이름이 맞으면 된다.</summary>
    public static bool ListWanted(string name) =>
        Wanted.Count == 0 || Wanted.Exists(w => FileSystemName.MatchesSimpleExpression(w, name.TrimEnd('/'))
            || FileSystemName.MatchesSimpleExpression(w, Path.GetFileName(name.TrimEnd('/'))));

    /// <summary>엔진의 오류를 사람이 읽는 말로 — 화면과 같은 규칙이다.</summary>
    public static string Humanize(string? error) => Labels.ErrorText(error ?? string.Empty);

    /// <summary>담지 못한 파일의 까닭 — 읽기 실패(쓰는 중·권한)를 가려 적는다.</summary>
    public static string SourceReason(string reason) => ReadErrors.SourceReason(reason);

    /// <summary>검사가 도중에 멈췄을 때의 한 줄과 끝 코드.</summary>
    public static int SayTestStopped(string message, string archivePath)
    {
        TestOutcome said = TestReport.Stopped(message, archivePath);
        Console.WriteLine(said.Sentence);
        return said.ExitCode;
    }
}

using System.IO.Compression;
using System.Text;
using DradeRa.Core.Config;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Shell;
using DradeRa.Ui;

namespace DradeRa.Tests;

public class UiTests
{
    [Fact]
    public void ShellVerbsParseIntoTheActionsTheAppRuns()
    {
        // 셸 메뉴에 거는 명령줄 그대로: "exe" --verb "%1"
        var plan = ShellRegistration.BuildPlan(@"C:\dradera.exe");
        var expected = new Dictionary<string, StartupAction>
        {
            ["--here"] = StartupAction.ExtractHere, ["--to"] = StartupAction.ExtractToFolder, ["--test"] = StartupAction.Test,
            ["--open"] = StartupAction.Open, ["--zip"] = StartupAction.Compress, ["--pack"] = StartupAction.CompressAs,
            ["--img"] = StartupAction.ImageConvert, ["--img-resize"] = StartupAction.ImageResize,
            ["--img-pdf"] = StartupAction.ImagesToPdf, ["--encode"] = StartupAction.MediaTools,
            ["--audio"] = StartupAction.MediaConvert, ["--subtitle"] = StartupAction.MediaSubtitle,
            ["--pdf-edit"] = StartupAction.PageEditor, ["--pdf-merge"] = StartupAction.PdfMerge,
            ["--pdf-image"] = StartupAction.PdfToImage, ["--doc-text"] = StartupAction.DocToText,
        };
        var seen = new HashSet<string>();
        foreach (var entry in plan.Entries.Where(e => e.KeyPath.EndsWith(@"\command") && e.Value.Contains(" --")))
        {
            string verb = entry.Value.Split(' ')[1];
            var parsed = StartupArgs.Parse(new[] { verb, @"D:\사진 폴더\a.png" });
            Assert.Empty(parsed.Unknown);
            Assert.Equal(expected[verb.Split(':')[0]], parsed.Action);
            Assert.Equal(@"D:\사진 폴더\a.png", Assert.Single(parsed.Paths));
            seen.Add(verb.Split(':')[0]);
        }
        Assert.Equal(expected.Keys.Order(), seen.Order());

        var img = StartupArgs.Parse(StartupArgs.SplitStart("--img:PNG|a.jpg|b.jpg"));
        Assert.Equal((StartupAction.ImageConvert, "png", 2), (img.Action, img.Format, img.Paths.Count));
        Assert.Equal(StartupAction.Open, StartupArgs.Parse(new[] { "a.zip" }).Action);
        Assert.Equal("--bogus", Assert.Single(StartupArgs.Parse(new[] { "--bogus", "a.zip" }).Unknown));

        // 두 번째 실행이 넘기는 줄: 이름에 줄바꿈과 % 가 있어도 그대로 돌아온다
        var relayed = StartupArgs.FromRelayLines(StartupArgs.ToRelayLines(
            new StartupPlan { Action = StartupAction.MediaConvert, Paths = { "a\nb%.mp4" } }))!;
        Assert.Equal((StartupAction.MediaConvert, "a\nb%.mp4"), (relayed.Action, relayed.Paths[0]));
        Assert.Null(StartupArgs.FromRelayLines(new[] { StartupArgs.RelayHeader, "a NoSuchAction" }));
    }

    [Fact]
    public void SecondStartHandsItsFilesToTheFirst()
    {
        string name = SingleInstanceRelay.NameFor(Path.Combine(Path.GetTempPath(), "dradera-relay-" + Guid.NewGuid().ToString("N")));
        using var first = new SingleInstanceRelay(name);
        Assert.True(first.IsFirst);
        var arrived = new TaskCompletionSource<StartupPlan>();
        first.StartListeningForPlans(p => arrived.TrySetResult(p));

        var sent = Task.Run(() =>
        {
            using var second = new SingleInstanceRelay(name);
            return (second.IsFirst, second.TrySendPlan(StartupArgs.Parse(new[] { "--here", "가.zip", "나.zip" }), 5000));
        });
        Assert.Equal((false, true), sent.Result);
        Assert.True(arrived.Task.Wait(5000));
        Assert.Equal(StartupAction.ExtractHere, arrived.Task.Result.Action);
        Assert.Equal(new[] { "가.zip", "나.zip" }, arrived.Task.Result.Paths);
    }

    [Fact]
    public void TestRunnerJudgesGoodAndDamagedZip()
    {
        string dir = Directory.CreateTempSubdirectory("dradera-ui-").FullName;
        try
        {
            string zip = Path.Combine(dir, "책.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                for (int i = 0; i < 3; i++)
                {
                    using var w = new StreamWriter(archive.CreateEntry($"글{i}.txt").Open());
                    w.Write(string.Concat(Enumerable.Repeat($"줄 {i} 가나다라마바사\n", 500)));
                }
            }

            var good = TestRunner.Run(zip, 0, null, (_, _, _) => { }, CancellationToken.None);
            Assert.Equal((TestVerdict.Sound, 0), (good.Verdict, good.ExitCode));
            Assert.Equal("이상 없습니다: 3개 모두 정상", good.Sentence);

            // 첫 항목의 눌린 자료 한가운데를 뒤집는다 — 목록은 멀쩡하다
            byte[] bytes = File.ReadAllBytes(zip);
            int data = 30 + BitConverter.ToUInt16(bytes, 26) + BitConverter.ToUInt16(bytes, 28);
            bytes[data + 20] ^= 0xFF;
            File.WriteAllBytes(zip, bytes);
            var bad = TestRunner.Run(zip, 0, null, (_, _, _) => { }, CancellationToken.None);
            Assert.Equal(TestVerdict.Damaged, bad.Verdict);
            Assert.NotEqual(0, bad.ExitCode);
            Assert.Contains("글0.txt", bad.Sentence);
            Assert.Contains("손상", bad.Sentence);

            // 잠긴 zip: 틀린 암호는 틀렸다고, 맞는 암호는 맞았다고 판결한다
            string locked = Path.Combine(dir, "잠금.zip");
            using (var file = File.Create(locked))
                ZipArchiveWriter.Create(file, new[] { new ZipSourceItem { EntryName = "a.txt", Data = Encoding.UTF8.GetBytes("비밀") } },
                    new ZipWriterOptions { Password = "맞는암호" });
            var wrong = TestRunner.Run(locked, 0, "틀린암호", (_, _, _) => { }, CancellationToken.None);
            Assert.Equal(PasswordVerdict.Wrong, wrong.Password);
            Assert.NotEqual(TestVerdict.Sound, wrong.Verdict);
            var right = TestRunner.Run(locked, 0, "맞는암호", (_, _, _) => { }, CancellationToken.None);
            Assert.Equal((TestVerdict.Sound, PasswordVerdict.Reads), (right.Verdict, right.Password));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void JobQueueRunsOneJobPerLaneAndCancels()
    {
        var queue = new JobQueue(1, 1, 1);
        foreach (var (id, resource) in new[] { ("풀기", JobResource.Heavyweight), ("지문", JobResource.Heavyweight),
                     ("압축", JobResource.Archive), ("결과", JobResource.Output), ("견주기", JobResource.LightCpu) })
            Assert.True(queue.Enqueue(new JobItem { Id = id, Title = id, Resource = resource }));

        // 같은 칸(CPU · 디스크)의 둘째 일은 기다리고, 가벼운 일은 셋째 칸에서 곧바로 돈다
        Assert.Equal(new[] { "풀기", "압축", "견주기" }, queue.Pump().Select(j => j.Id));
        Assert.True(queue.Cancel("지문"));
        Assert.True(queue.Complete("풀기", true, "다 풀었습니다"));
        Assert.Empty(queue.Pump());
        Assert.True(queue.Complete("압축", false, "실패"));
        Assert.Equal("결과", Assert.Single(queue.Pump()).Id);
        Assert.Equal(new[] { JobState.Succeeded, JobState.Canceled, JobState.Failed, JobState.Running, JobState.Running },
            queue.Items.Select(j => j.State));

        // 칸에 든 일의 몸은 취소를 보고 멈추고, 다른 일은 그동안 들어서지 못한다
        var lane = new JobLane();
        JobTicket ticket = lane.TryEnterYielding()!;
        var body = Task.Run(() =>
        {
            lane.BodyStarted();
            try { Task.Delay(10_000, ticket.Token).Wait(); } catch (AggregateException) { }
            finally { lane.BodyEnded(ticket); }
        });
        Assert.Null(lane.TryEnter());
        Assert.Same(ticket, lane.Preempt());
        Assert.True(ticket.WaitBodyEnd(5000));
        Assert.True(lane.Leave(ticket));
        Assert.NotNull(lane.TryEnter());
        Assert.Equal((1, 1), (lane.Refused, lane.PeakBodies));
        body.Wait();
    }

    [Fact]
    public void ErrorTextSaysEngineAndRuntimeFailuresInKorean()
    {
        string missing = Path.Combine(Path.GetTempPath(), "없는-" + Guid.NewGuid().ToString("N") + ".zip");
        var ex = Assert.ThrowsAny<IOException>(() => File.OpenRead(missing));
        Assert.Equal("파일을 찾을 수 없습니다", Labels.ErrorText(ex.Message));
        Assert.Equal("암호가 맞지 않습니다", Labels.ErrorText("Wrong password."));
        Assert.Equal("내용이 손상됐습니다 (자료가 어긋나 있습니다)", Labels.ErrorText("Index was outside the bounds of the array."));
        Assert.Equal(Labels.UnknownProblem, Labels.ErrorText("The frobnicator refused the widget."));
        Assert.Equal("조각이 빠졌습니다", Labels.ErrorText("조각이 빠졌습니다"));
    }

    [Fact]
    public void FileKindsFollowTheLogicalName()
    {
        Assert.Equal(FileKind.Archive, FileTypes.KindOf(@"D:\받은 것\사진.7z.001"));
        Assert.Equal(FileKind.Archive, FileTypes.KindOf("set.Z01"));
        Assert.Equal(FileKind.Archive, FileTypes.KindOf("movie.part2.rar"));
        Assert.Equal(FileKind.Archive, FileTypes.KindOf("backup.tar.gz"));
        Assert.Equal(FileKind.Image, FileTypes.KindOf("IMG_0001.JPG"));
        Assert.Equal(FileKind.VideoMedia, FileTypes.KindOf("clip.mkv"));
        Assert.Equal(FileKind.Document, FileTypes.KindOf("책.epub"));
        Assert.Equal(FileKind.Other, FileTypes.KindOf(@"C:\폴더.zip\README"));
        Assert.True(FileTypes.IsArchiveWeCannotOpen("old.ARJ"));
        Assert.Contains("7-Zip", FileTypes.CannotOpenText("old.arj"));

        // 한 종류면 그 종류의 일, 섞이면 묶는 일이 앞에 선다
        var pdfs = FileTypes.SuggestForDrop(new List<string> { "a.pdf", "b.PDF" }, new List<string>());
        Assert.Equal("pdf.pages", pdfs.Single(a => a.Primary).Id);
        Assert.Contains(pdfs, a => a.Id == "file.duplicates");
        var mixed = FileTypes.SuggestForDrop(new List<string> { "a.pdf", "b.jpg" }, new List<string>());
        Assert.Equal("archive.create", mixed.Single(a => a.Primary).Id);

        // 열리지 않는 zip 조각 하나는 기타 파일로 돌린다
        var drop = DropInbox.SettleSingle(DropInbox.Accept(new[] { "\"lonely.z03\"" }, _ => false), opensAsArchive: false);
        Assert.Equal(FileKind.Other, drop.DominantKind);
        Assert.Equal("archive.create", drop.Actions[0].Id);
    }

    [Fact]
    public void AnOpenedEpubOffersTheBookJobsAndACbzTheComicPdf()
    {
        var book = FileTypes.ActionsForOpenedArchive(false, @"C:\책\소설.EPUB").Select(a => a.Id).ToList();
        Assert.Subset(book.ToHashSet(), new HashSet<string> { "epub.meta", "epub.cover", "epub.replace", "epub.tocbz" });
        Assert.Contains("comic.topdf", FileTypes.ActionsForOpenedArchive(false, "만화.cbz").Select(a => a.Id));
        Assert.DoesNotContain("comic.topdf", book);
    }

    [Fact]
    public void JobsOnOneFileAreOfferedOnlyWhenOneIsDropped()
    {
        var one = FileTypes.SuggestForDrop(new List<string> { "a.pdf" }, new List<string>()).Select(a => a.Id).ToList();
        Assert.Subset(one.ToHashSet(), new HashSet<string> { "pdf.lock", "pdf.unlock", "pdf.clean", "pdf.stamp", "pdf.flatten", "pdf.ocr", "pdf.tocbz" });
        var two = FileTypes.SuggestForDrop(new List<string> { "a.pdf", "b.pdf" }, new List<string>()).Select(a => a.Id).ToList();
        Assert.DoesNotContain("pdf.lock", two);
        Assert.Contains("pdf.unlock", two);   // PDF 칸에 보이는 것을 푼다
        var zips = FileTypes.SuggestForDrop(new List<string> { "a.zip", "b.7z" }, new List<string>()).Select(a => a.Id).ToList();
        Assert.Empty(zips.Intersect(new[] { "extract.here", "extract.folder", "archive.test" }));
    }

    [Fact]
    public void FoldersAloneAreNotOfferedTheFileRename()
    {
        Assert.DoesNotContain(FileTypes.SuggestForDrop(new List<string>(), new List<string> { @"C:\사진" }), a => a.Id == "file.rename");
        Assert.Contains(FileTypes.SuggestForDrop(new List<string> { "a.txt" }, new List<string> { @"C:\사진" }), a => a.Id == "file.rename");
    }

    [Fact]
    public void SettingsLiveInTheIsolatedFolderAndAnOpenArchiveKeepsItsCodePage()
    {
        string dir = Directory.CreateTempSubdirectory("dradera-settings-").FullName;
        Environment.SetEnvironmentVariable("DRADERA_SETTINGS", dir);
        try
        {
            Assert.Null(SettingsStore.Save(new AppSettings { ForcedCodePage = 949 }));
            SettingsStore.AddRecent("가.zip", DateTime.UtcNow);
            SettingsStore.AddRecent("나.zip", DateTime.UtcNow);
            SettingsStore.AddRecent("가.zip", DateTime.UtcNow);
            Assert.Equal(Path.Combine(dir, "settings.json"), SettingsStore.Path);
            var loaded = SettingsStore.Load();
            Assert.Equal(new[] { "가.zip", "나.zip" }, loaded.Recent.Select(r => r.Path));
            Assert.Equal((949, "system", 220), (loaded.ForcedCodePage, loaded.Theme, loaded.FolderTreeWidth));

            // 연 동안 설정을 바꿔도 연 파일은 연 때의 글자표로 읽는다
            Assert.Equal(949, CodePageChoice.Hold("a.zip"));
            SettingsStore.Current.ForcedCodePage = 932;
            Assert.Equal((949, 949, 932), (CodePageChoice.Current(), CodePageChoice.For("A.ZIP"), CodePageChoice.For("b.zip")));
            CodePageChoice.Release();
            Assert.Equal(932, CodePageChoice.Current());
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRADERA_SETTINGS", null);
            Directory.Delete(dir, true);
        }
    }
}

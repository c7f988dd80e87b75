/*
 * Builds on-screen text for the app. ForDrag turns a list of dragged paths into an icon, title and
 * detail caption. It asks the injected isDirectory about each path and sorts files by kind. It
 * then tests the cases in a fixed order: one archive, one split set, folders only, a single kind
 * of file, and finally a generic count. The first case that matches wins. Remaining estimates time
 * left from elapsed time and progress, and returns a rounded phrase.
 */
using System.Globalization;
using System.IO;

namespace DradeRa.Ui;

/// <summary>
/// Plain holder for a drag caption; empty-string defaults keep every property non-null.
/// </summary>
public sealed class DropCaption
{
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
}

// 눈에 보이는 글을 짓는 자리.
public static class UxText
{
    // 물리는 것이 무엇인지 알려 줍니다. paths 는 경로 문자열, isDirectory 는 폴더인지 알아보는 일을 주입받습니다.
    public static DropCaption ForDrag(System.Collections.Generic.IReadOnlyList<string> paths,
                                      System.Func<string, bool> isDirectory)
    {
        if (paths == null || paths.Count == 0) return new DropCaption { Icon = "Inbox", Title = "놓을 수 있는 것이 없습니다" };

        // Folders are only counted. The three lists are filled for files alone, so the same index
        // refers to the same file in each.
        int folders = 0, files = 0;
        var names = new System.Collections.Generic.List<string>();
        var fullPaths = new System.Collections.Generic.List<string>();
        var kinds = new System.Collections.Generic.List<FileKind>();

        foreach (var path in paths)
        {
            if (isDirectory(path)) { folders++; continue; }
            files++;
            var name = System.IO.Path.GetFileName(path);
            names.Add(name); fullPaths.Add(path); kinds.Add(FileTypes.KindOf(name));
        }

        // 압축파일 하나면 열 수 있는지부터 가립니다.
        if (files == 1 && folders == 0 && kinds[0] == FileKind.Archive)
        {
            // A single archive gets an open-folder icon only if ArchiveSession says it can be
            // opened.
            var yes = ArchiveSession.CanOpen(fullPaths[0]);
            return new DropCaption { Icon = yes ? "FolderOpen" : "Package", Title = CompressChoices.DropTitle(yes), Detail = names[0] };
        }

        // A non-null split set is passed to CanOpen and its file name is shown. The count shown is
        // every dropped file.
        var splitSet = DropInbox.OneSplitSet(fullPaths, folders);
        if (splitSet != null && ArchiveSession.CanOpen(splitSet))
            return new DropCaption
            {
                Icon = "FolderOpen",
                Title = CompressChoices.DropTitle(true),
                Detail = System.IO.Path.GetFileName(splitSet) + " · 조각 " + files.ToString(CultureInfo.InvariantCulture) + "개",
            };

        // 폴더만 물리면 폴더 일을 알려 줍니다.
        if (folders >= 1 && files == 0)
            return new DropCaption
            {
                Icon = "Package", Title = "놓으면 폴더를 압축하거나 정리할 수 있습니다",
                Detail = "폴더 " + folders.ToString(CultureInfo.InvariantCulture) + "개",
            };

        // 그림·PDF·영상/소리·압축파일로만 이뤄졌으면 그것부터 알려 줍니다.
        if (files >= 1 && folders == 0)
        {
            // All four flags start true, and each file clears the flags its kind does not match. A
            // single archive never reaches here, because it returned above.
            var allImages = true; var allPdf = true; var media = true; var pack = true;
            foreach (var k in kinds)
            {
                if (k != FileKind.Image) allImages = false;
                if (k != FileKind.Pdf) allPdf = false;
                if (k != FileKind.Video && k != FileKind.Audio) media = false;
                if (k != FileKind.Archive) pack = false;
            }
            if (allImages)
                return new DropCaption
                {
                    Icon = "Image", Title = "놓으면 그림을 손질할 수 있습니다",
                    Detail = "그림 " + files.ToString(CultureInfo.InvariantCulture) + "장",
                };
            if (allPdf)
                return new DropCaption
                {
                    Icon = "FileText", Title = "놓으면 PDF 를 손질할 수 있습니다",
                    Detail = "PDF " + files.ToString(CultureInfo.InvariantCulture) + "개",
                };
            if (media)
                return new DropCaption
                {
                    Icon = "Film", Title = "놓으면 영상·오디오를 바꿀 수 있습니다",
                    Detail = files.ToString(CultureInfo.InvariantCulture) + "개",
                };
            // 압축파일이 여럿이면 한꺼번에 풀기를 알려 줍니다.
            if (pack && files >= 2)
                return new DropCaption
                {
                    Icon = "FolderDown", Title = "놓으면 압축파일을 한꺼번에 풀 수 있습니다",
                    Detail = "압축파일 " + files.ToString(CultureInfo.InvariantCulture) + "개",
                };
        }

        // Mixed drops fall through to here; for example, 3 files and 1 folder give "파일 3개 · 폴더
        // 1개".
        var what = "파일 " + files.ToString(CultureInfo.InvariantCulture) + "개";
        if (folders > 0) what += " · 폴더 " + folders.ToString(CultureInfo.InvariantCulture) + "개";
        return new DropCaption { Icon = "Inbox", Title = "놓으면 할 수 있는 일을 보여 드립니다", Detail = what };
    }

    // 남은 시간을 어림한 낱말. 1분 아래는 5초 단위, 1시간 아래는 분, 그 위는 시간과 분.
    public static string Remaining(System.TimeSpan elapsed, long done, long total)
    {
        // No text is returned when there is no progress, when the job is finished, or when total
        // is not positive.
        if (total <= 0 || done <= 0 || done >= total) return "";
        if (elapsed.TotalSeconds < 3) return "";
        // Linear extrapolation: 20 s elapsed with 40 of 100 done gives 20 × 60 / 40 = 30 s left.
        var left = elapsed.TotalSeconds * (total - done) / done;
        // No text is shown when the whole job is expected to take under 10 s.
        if (elapsed.TotalSeconds + left < 10) return "";
        if (left < 60)
        {
            // Rounds up to a multiple of 5 s, with 5 s as the minimum; for example, 31 s becomes
            // 35 s.
            var secs = (int)System.Math.Ceiling(left / 5) * 5;
            if (secs < 5) secs = 5;
            return "약 " + secs.ToString(CultureInfo.InvariantCulture) + "초 남음";
        }
        if (left < 3600)
        {
            var mins = (int)System.Math.Ceiling(left / 60);
            return "약 " + mins.ToString(CultureInfo.InvariantCulture) + "분 남음";
        }
        // For 7199 s, hours is 1 and rest is ceil(3599 / 60) = 60. The carry below then makes that
        // "약 2시간 남음".
        var hours = (int)System.Math.Floor(left / 3600);
        var rest = (int)System.Math.Ceiling((left - hours * 3600) / 60);
        if (rest >= 60) { hours += 1; rest -= 60; }
        if (rest == 0) return "약 " + hours.ToString(CultureInfo.InvariantCulture) + "시간 남음";
        return $"약 {hours.ToString(CultureInfo.InvariantCulture)}시간 {rest.ToString(CultureInfo.InvariantCulture)}분 남음";
    }
}

/*
 * Shared enumerations the UI uses for archive formats, file categories, job scheduling, previews,
 * startup commands and test results. Many members are aliases that reuse another member's value,
 * so both names compare equal and a switch can list only one of them. Each enum's zero member is
 * what a default or unset field holds.
 */
namespace DradeRa.Ui
{
    public enum ArchiveKind
    {
        Unknown = 0,
        Zip = 1,
        Tar = 2,
        Bzip2 = 3,
        SevenZip = 4,
        Rar = 5,
        Korean = 6,
        /// <summary>
        /// None has the same value 0 as Unknown, so an unset kind and an unrecognised one cannot be
        /// told apart.
        /// </summary>
        None = Unknown,
    }

    public enum CloseStep
    {
        CloseNow = 0,
        Ask = 1,
    }

    public enum EditOffer
    {
        Offer = 0,
        Hide = 1,
        Unknown = 2,
        /// <summary>
        /// Withdraw equals Hide (1), while Unknown keeps its own value 2.
        /// </summary>
        Withdraw = Hide,
    }

    public enum ExePayload
    {
        None = 0,
        OurZip = 1,
        SevenZip = 2,
        Zip = 3,
    }

    public enum FileKind
    {
        Archive = 0,
        Image = 1,
        Video = 2,
        Audio = 3,
        Document = 4,
        Pdf = 5,
        Other = 6,
        /// <summary>
        /// VideoMedia and AudioMedia equal Video (2) and Audio (3), so they add no categories.
        /// </summary>
        VideoMedia = Video,
        AudioMedia = Audio,
    }

    public enum FillTool
    {
        Select = 0,
        Text = 1,
        Date = 2,
        Check = 3,
        Cross = 4,
        Dot = 5,
        Rect = 6,
        Line = 7,
        Image = 8,
    }

    public enum JobResource
    {
        Cpu = 0,
        Disk = 1,
        /// <summary>
        /// Only values 0, 1 and 2 exist; every alias below reuses one of them, so a switch over
        /// this enum has at most three distinct cases.
        /// </summary>
        Gpu = 2,

        // 앱이 일에 다는 이름 — JobQueue 의 세 칸(CPU · 디스크 · 그 밖)에 얹힌다.
        /// <summary>CPU 를 오래 쓰는 일(풀기 · 지문 · 겹친 파일 찾기) — CPU 칸.</summary>
        Heavyweight = Cpu,
        /// <summary>압축파일을 읽고 쓰는 일 — 디스크 칸.</summary>
        Archive = Disk,
        /// <summary>결과 파일을 써 내는 일 — 디스크 칸.</summary>
        Output = Disk,
        /// <summary>가벼운 일(견주기 · 자르기 · 잇기) — 무거운 일 뒤에 서지 않게 셋째 칸.</summary>
        LightCpu = Gpu,
        /// <summary>따로 매인 자원이 없는 일 — 셋째 칸.</summary>
        None = Gpu,
    }

    public enum JobState
    {
        Waiting = 0,
        Running = 1,
        Done = 2,
        Failed = 3,
        Cancelled = 4,
        /// <summary>
        /// Queued, Succeeded and Canceled equal Waiting, Done and Cancelled; a default JobState is
        /// Waiting.
        /// </summary>
        Queued = Waiting,
        Succeeded = Done,
        Canceled = Cancelled,
    }

    public enum MediaWorkMode
    {
        Same = 0,
        PerFile = 1,
        Join = 2,
        /// <summary>
        /// PerFilter equals PerFile (1).
        /// </summary>
        PerFilter = PerFile,
    }

    public enum PasswordVerdict
    {
        Unknown = 0,
        Worked = 1,
        Wrong = 2,
        /// <summary>
        /// Reads equals Worked (1).
        /// </summary>
        Reads = Worked,
    }

    public enum PdfWorkMode
    {
        Organize = 0,
        Fill = 1,
        Text = 2,
        /// <summary>
        /// Pages equals Organize (0), which is also the default.
        /// </summary>
        Pages = Organize,
    }

    public enum PreviewKind
    {
        None = 0,
        Text = 1,
        Image = 2,
        Pdf = 3,
        Media = 4,
        Archive = 5,
    }

    public enum StartupAction
    {
        None = 0,
        Open = 1,
        ExtractHere = 2,
        ExtractToFolder = 3,
        Compress = 4,
        Test = 5,
        CompressAs = 6,
        ImageConvert = 7,
        ImageResize = 8,
        ImagesToPdf = 9,
        MediaTools = 10,
        MediaConvert = 11,
        MediaSubtitle = 12,
        PageEditor = 13,
        PdfMerge = 14,
        PdfToImage = 15,
        DocToText = 16,
    }

    public enum StatusTone
    {
        Plain = 0,
        Ok = 1,
        Bad = 2,
        /// <summary>
        /// Null, Good and Fail equal Plain (0), Ok (1) and Bad (2).
        /// </summary>
        Null = Plain,
        Good = Ok,
        Fail = Bad,
    }

    public enum TestRoute
    {
        SinglePacked = 0,
        BigStream = 1,
        SevenZipTool = 2,
        Rar = 3,
        Tar = 4,
        ByExtracting = 5,
        Zip = 6,
    }

    public enum TestVerdict
    {
        /// <summary>
        /// Sound is 0, so a default or unset TestVerdict reads as Sound, not Unchecked.
        /// </summary>
        Sound = 0,
        Damaged = 1,
        Locked = 2,
        Names = 3,
        Unchecked = 4,
        Stopped = 5,
        /// <summary>
        /// Unknown equals Names (3).
        /// </summary>
        Unknown = Names,
    }

    public enum ThreadPreset
    {
        Recommended = 0,
        One = 1,
        AllCores = 2,
        /// <summary>
        /// OneThread equals One (1) and AllCpu equals AllCores (2).
        /// </summary>
        OneThread = One,
        AllCpu = AllCores,
    }
}

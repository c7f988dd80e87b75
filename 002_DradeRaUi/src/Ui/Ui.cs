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
        Gpu = 2,
    }

    public enum JobState
    {
        Waiting = 0,
        Running = 1,
        Done = 2,
        Failed = 3,
        Cancelled = 4,
    }

    public enum MediaWorkMode
    {
        Same = 0,
        PerFile = 1,
        Join = 2,
    }

    public enum PasswordVerdict
    {
        Unknown = 0,
        Worked = 1,
        Wrong = 2,
    }

    public enum PdfWorkMode
    {
        Organize = 0,
        Fill = 1,
        Text = 2,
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
        ConvertImage = 7,
        ResizeImage = 8,
        ImagesToPdf = 9,
        EncodeMedia = 10,
        ExtractAudio = 11,
        ExtractSubtitle = 12,
        EditPdfPages = 13,
        MergePdf = 14,
        PdfToImage = 15,
        DocText = 16,
    }

    public enum StatusTone
    {
        Plain = 0,
        Ok = 1,
        Bad = 2,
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
        Sound = 0,
        Damaged = 1,
        Locked = 2,
        Names = 3,
        Unchecked = 4,
        Stopped = 5,
    }

    public enum ThreadPreset
    {
        Recommended = 0,
        One = 1,
        AllCores = 2,
    }
}

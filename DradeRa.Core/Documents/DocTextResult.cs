namespace DradeRa.Core.Documents
{
    public sealed class DocTextResult
    {
        public string Text { get; set; } = string.Empty;
        public bool Ok { get; set; }
        public DocKind Kind { get; set; }
        public int PartCount { get; set; }
        public string? Error { get; set; }
    }
}

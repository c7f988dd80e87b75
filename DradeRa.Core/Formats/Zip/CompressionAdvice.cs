namespace DradeRa.Core.Formats.Zip;

/// <summary>한 항목을 줄여 담을지(deflate), 그대로 저장할지.</summary>
public enum CompressionAdvice
{
    Compress,
    Store
}

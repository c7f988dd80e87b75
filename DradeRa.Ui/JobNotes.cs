using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>일의 결과에 덧붙일 말을 가린다.</summary>
public static class JobNotes
{
    /// <summary>꾸리기가 잘 끝났고 형식이 zip(없으면 zip으로 본다)일 때 참.</summary>
    public static bool SaysZipPasswordNote(CompressResult? result, string? format)
    {
        if (result is null || result.Error is not null || result.Cancelled) return false;
        // A null format counts as zip, and the comparison ignores case and surrounding spaces.
        return string.Equals((format ?? "zip").Trim(), "zip", StringComparison.OrdinalIgnoreCase);
    }
}

namespace DradeRa.Core.Media.Encode;

/// <summary>원본을 푸는 방식. <c>Inherit</c>(0)은 기본 칸을 따른다.</summary>
public enum DecoderKind
{
    Inherit,
    Software,
    Auto,
    Dxva2,
    D3d11va,
    D3d12va,
    Nvdec,
    OpenCl,
    Qsv,
    Vulkan,
}

namespace DradeRa.Core.Media.Encode;

/// <summary>인코딩할 장치. 설정 창은 회사 이름(Nvidia·Intel·Amd)으로 부른다.</summary>
public enum HardwareKind
{
    Cpu,
    Nvenc,
    Qsv,
    Amf,
    Nvidia = Nvenc,
    Intel = Qsv,
    Amd = Amf,
}

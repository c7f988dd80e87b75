namespace DradeRa.Core.Media.Encode;

/// <summary>AAC 갈래. HE 둘은 libfdk_aac 가 있어야 한다.</summary>
public enum AacProfileKind
{
    Lc,
    He,
    HeV2,
    HeAac = He,
    HeAacV2 = HeV2,
}

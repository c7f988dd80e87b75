namespace DradeRa.Core.Ops;

/// <summary>풀 자리에 같은 이름의 파일이 이미 있을 때 어떻게 할지.</summary>
public enum ExtractOverwrite
{
    /// <summary>새 것으로 덮어씁니다.</summary>
    Overwrite,

    /// <summary>있는 것을 두고 건너뜁니다.</summary>
    Skip,

    /// <summary>둘 다 남깁니다 — 새 것에 번호를 붙입니다.</summary>
    KeepBoth,

    Always = Overwrite,
}

namespace DradeRa.Core.Ops;

/// <summary>ZIP 검사가 어떻게 끝났는지. Normal 은 Counted 의 다른 이름입니다.</summary>
public enum ZipVerifyKind
{
    /// <summary>끝까지 검사해 갯수를 셌습니다.</summary>
    Counted,

    /// <summary>파일이 없습니다.</summary>
    Missing,

    /// <summary>파일을 읽지 못했습니다(다른 프로그램이 쓰고 있거나 권한이 없습니다).</summary>
    File,

    /// <summary>압축파일이 아닙니다.</summary>
    NotArchive,

    /// <summary>목록이 파일 끝을 넘어갑니다 — 잘렸습니다.</summary>
    Truncated,

    /// <summary>압축파일의 목록을 읽지 못했습니다.</summary>
    Unreadable,

    /// <summary>도중에 멈췄습니다.</summary>
    Stopped,

    Normal = Counted,
}

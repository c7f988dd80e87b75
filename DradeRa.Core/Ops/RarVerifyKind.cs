namespace DradeRa.Core.Ops;

/// <summary>RAR 검사가 어떻게 끝났는지. 뒤의 이름들은 화면 쪽이 같은 갈래를 부르는 이름입니다.</summary>
public enum RarVerifyKind
{
    /// <summary>끝까지 검사해 갯수를 셌습니다.</summary>
    Counted,

    /// <summary>파일이 없습니다.</summary>
    Missing,

    /// <summary>파일을 읽지 못했습니다.</summary>
    Unreadable,

    /// <summary>도중에 멈췄습니다.</summary>
    Cancelled,

    /// <summary>옛 판 RAR(4 이하)인데 대신 검사할 7-Zip 이 없습니다.</summary>
    OldNoHelper,

    /// <summary>옛 판 RAR(4 이하)이라 7-Zip 이 대신 검사했습니다.</summary>
    OldViaHelper,

    /// <summary>직접 본 것 말고 나머지는 7-Zip 이 통째로 검사했습니다.</summary>
    MixedViaHelper,

    /// <summary>우리가 모르는 짜임입니다.</summary>
    Unsupported,

    /// <summary>목록까지 암호가 걸려 있습니다.</summary>
    EncryptedHeaders,

    /// <summary>머리부터 망가져 읽기를 멈췄습니다.</summary>
    StartBroken,

    /// <summary>RAR 파일이 망가졌습니다.</summary>
    Broken,

    File = Unreadable,
    Stopped = Cancelled,
    Legacy = OldNoHelper,
    HelperLegacy = OldViaHelper,
    HelperDone = MixedViaHelper,
    Error = Unsupported,
    Locked = EncryptedHeaders,
    Damaged = Broken,
}

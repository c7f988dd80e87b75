namespace DradeRa.Core.Ops;

/// <summary>만드는 일의 옵션입니다.</summary>
public sealed class CompressRequest
{
    /// <summary>만들 압축파일. 조각으로 나누면 조각은 이 이름 뒤에 .001, .002 … 가 붙습니다.</summary>
    public string ArchivePath { get; set; } = string.Empty;

    /// <summary>담을 파일과 폴더.</summary>
    public List<string> Sources { get; set; } = new();

    /// <summary>zip · 7z · tar · tgz · tbz2 · txz · tzst · gz · bz2 · xz · zst (· sfx).</summary>
    public string Format { get; set; } = "zip";

    /// <summary>누르는 세기 0~9 — 0 은 가장 약하게, 9 는 가장 세게.</summary>
    public int Level { get; set; } = 5;

    /// <summary>이미 눌린 파일(jpg·mp4·zip …)은 다시 누르지 않고 담습니다(zip).</summary>
    public bool FastArchiving { get; set; } = true;

    /// <summary>암호 — 걸 수 있는 형식(<see cref="CompressOperation.PasswordSupported"/>)에서만.</summary>
    public string? Password { get; set; }

    /// <summary>누르는 일꾼 수(zip). 0 이면 알아서.</summary>
    public int Threads { get; set; }

    /// <summary>조각 하나의 크기(바이트). 0 이면 나누지 않습니다.</summary>
    public long VolumeSize { get; set; }

    /// <summary>같은 이름의 예전 조각을 덮어쓰고, 남는 것은 치울지. 거짓이면 예전 조각이 있을 때 만들지 않습니다.</summary>
    public bool ReplaceOldVolumes { get; set; }

    /// <summary>담는 진행률 — 원래 크기의 바이트 수. null이면 안 셉니다.</summary>
    public ByteMeter? Bytes { get; set; }
}

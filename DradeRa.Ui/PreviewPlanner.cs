/*
 * Decides whether an archive entry can be previewed and how many bytes to read, and turns a
 * refused plan back into a Korean reason. PlanFor checks the name, folder flag, encryption and
 * size, then maps the file kind to a preview kind with a per-kind byte cap. StagePlanFor narrows
 * that plan to the text and image kinds the stage draws and handles unknown sizes. ReasonText
 * reads ReasonId and Kind from the resulting plan.
 */
using System;
using System.Linq;

namespace DradeRa.Ui;

/// <summary>미리 보기 계획 — 안 되면 그 까닭까지.</summary>
public sealed class PreviewPlan
{
    public PreviewKind Kind { get; set; }
    public bool CanPreview { get; set; }

    /// <summary>읽을 바이트 수, 또는 너무 클 때의 상한.</summary>
    public long ReadLimitBytes { get; set; }

    /// <summary>되면 <see cref="PreviewPlanner.ReasonOk"/>, 안 되면 <see cref="PreviewPlanner.ReasonUnsupported"/> 따위.</summary>
    public string ReasonId { get; set; } = string.Empty;
}

/// <summary>
/// 보관함 안 항목을 미리 볼 수 있는지 정한다 — 종류와 크기로.
/// </summary>
public static class PreviewPlanner
{
    public const string ReasonOk = "ok";
    public const string ReasonUnsupported = "unsupported";
    public const string ReasonDirectory = "directory";
    public const string ReasonEncrypted = "encrypted";
    public const string ReasonEmpty = "empty";
    public const string ReasonTooLarge = "too-large";

    public const string BusyText = "지금 하는 일이 끝나면 미리 볼 수 있습니다";
    public const string PreparingText = "미리 보기를 준비하는 중입니다… (Esc 를 누르면 멈춥니다)";
    public const string StoppedText = "미리 보기를 멈췄습니다";
    public const string ImageBrokenText = "그림을 그리지 못했습니다 (파일이 손상됐거나 윈도우가 모르는 그림 형식입니다)";

    /// <summary>안 되는 까닭 글. 되면 빈 글.</summary>
    public static string ReasonText(PreviewPlan? plan)
    {
        if (plan == null) return "아직 미리 볼 수 없는 종류입니다";
        if (plan.CanPreview) return string.Empty;

        // A plan that can preview returns earlier, so only refusal ids reach this switch.
        // Unsupported and any unknown id fall through to the kind-based wording.
        switch (plan.ReasonId)
        {
            case ReasonDirectory: return "폴더입니다";
            case ReasonEncrypted: return "잠긴 항목입니다";
            case ReasonEmpty: return "빈 파일입니다";
            // For too-large plans, ReadLimitBytes holds the cap rather than the entry size, so the
            // message names the limit.
            case ReasonTooLarge: return "너무 큽니다 (" + KindWord(plan.Kind) + " " + ByteFormat.Human(plan.ReadLimitBytes) + " 까지 미리 봅니다)";
            default:
                if (plan.Kind == PreviewKind.Pdf) return "PDF 는 아직 미리 볼 수 없습니다";
                break;
        }

        return plan.Kind == PreviewKind.Media
            ? "동영상·오디오는 아직 미리 볼 수 없습니다"
            : "아직 미리 볼 수 없는 종류입니다";
    }

    private static string KindWord(PreviewKind kind) => kind switch
    {
        PreviewKind.Text => "글은",
        PreviewKind.Image => "그림은",
        PreviewKind.Pdf => "PDF 는",
        PreviewKind.Media => "동영상·오디오는",
        _ => "이 종류는",
    };

    /// <summary>
    /// 읽기에 실패했을 때의 글 — "멈췄습니다"는 멈춤으로 알린다.
    /// </summary>
    public static string ReadFailureText(string? error)
    {
        // Only an exact ordinal match of this word counts as a stop. Every other message goes
        // through PickedExtract.ReasonText.
        if (string.Equals(error, "멈췄습니다", StringComparison.Ordinal)) return StoppedText;
        return "읽지 못했습니다: " + PickedExtract.ReasonText(error, "내용을 읽지 못했습니다");
    }

    /// <summary>글과 그림만 그린다.</summary>
    public static bool StageDraws(PreviewKind kind) => kind == PreviewKind.Text || kind == PreviewKind.Image;

    /// <summary>
    /// <see cref="PlanFor"/> 와 같되, 그릴 수 없는 종류는 말없이 안 됨으로 돌리고,
    /// 크기를 모르면 종류별 상한만큼 읽는다.
    /// </summary>
    public static PreviewPlan StagePlanFor(string? entryName, bool isDirectory, long size, bool sizeKnown, bool encrypted)
    {
        // An unknown size is passed as 1, so the empty check passes and no cap is exceeded; the
        // limit is then replaced by the cap below.
        var plan = PlanFor(entryName, isDirectory, sizeKnown ? size : 1, encrypted);
        // Plans with Kind None keep their original reason id. PDF, media and archive plans become
        // Unsupported but keep their kind.
        if (plan.Kind != PreviewKind.None && !StageDraws(plan.Kind))
        {
            return new PreviewPlan { Kind = plan.Kind, CanPreview = false, ReasonId = ReasonUnsupported, ReadLimitBytes = 0 };
        }

        if (!sizeKnown && plan.CanPreview)
        {
            // For example, a .png of unknown size plans with limit 1 and leaves with the 32 MiB
            // image cap, while text gets 1 MiB.
            plan.ReadLimitBytes = CapOf(plan.Kind);
        }

        return plan;
    }

    /// <summary>종류별 읽기 상한.</summary>
    private static long CapOf(PreviewKind kind) => kind switch
    {
        PreviewKind.Image => 32L * 1024 * 1024,
        PreviewKind.Pdf => 64L * 1024 * 1024,
        PreviewKind.Media => 16L * 1024 * 1024,
        _ => 1L * 1024 * 1024,
    };

    /// <summary>
    /// 한 항목을 미리 볼 수 있는가. <paramref name="size"/> 가 0 이하이면 빈 파일로 친다.
    /// </summary>
    public static PreviewPlan PlanFor(string? entryName, bool isDirectory, long size, bool encrypted)
    {
        // Checks run in this order, so a locked empty entry reports encrypted and a folder with an
        // empty name reports unsupported. Every refusal before the kind lookup uses Kind None.
        if (entryName == null || entryName.Length == 0)
        {
            return new PreviewPlan { Kind = PreviewKind.None, CanPreview = false, ReasonId = ReasonUnsupported, ReadLimitBytes = 0 };
        }

        if (isDirectory)
        {
            return new PreviewPlan { Kind = PreviewKind.None, CanPreview = false, ReasonId = ReasonDirectory, ReadLimitBytes = 0 };
        }

        if (encrypted)
        {
            return new PreviewPlan { Kind = PreviewKind.None, CanPreview = false, ReasonId = ReasonEncrypted, ReadLimitBytes = 0 };
        }

        if (size <= 0)
        {
            return new PreviewPlan { Kind = PreviewKind.None, CanPreview = false, ReasonId = ReasonEmpty, ReadLimitBytes = 0 };
        }

        var fileKind = FileTypes.KindOf(entryName);
        PreviewKind kind;
        long cap;
        switch (fileKind)
        {
            case FileKind.Image:
                kind = PreviewKind.Image;
                // Caps are image 32 MiB, PDF 64 MiB and media 16 MiB; archive and text fall to the
                // 1 MiB default.
                cap = CapOf(kind);
                break;
            case FileKind.Pdf:
                kind = PreviewKind.Pdf;
                cap = CapOf(kind);
                break;
            case FileKind.Video:
            case FileKind.Audio:
                kind = PreviewKind.Media;
                cap = CapOf(kind);
                break;
            case FileKind.Archive:
                kind = PreviewKind.Archive;
                cap = CapOf(kind);
                break;
            // Documents preview only as text, and only with one of the listed extensions. Other
            // documents are unsupported with Kind None.
            case FileKind.Document:
                if (IsTextExtension(entryName))
                {
                    kind = PreviewKind.Text;
                    cap = CapOf(kind);
                }
                else
                {
                    return new PreviewPlan { Kind = PreviewKind.None, CanPreview = false, ReasonId = ReasonUnsupported, ReadLimitBytes = 0 };
                }

                break;
            default:
                return new PreviewPlan { Kind = PreviewKind.None, CanPreview = false, ReasonId = ReasonUnsupported, ReadLimitBytes = 0 };
        }

        // The cap is inclusive: an image of exactly 32 MiB (33,554,432 bytes) previews, but one
        // byte more is refused with ReadLimitBytes set to the cap.
        if (size > cap)
        {
            return new PreviewPlan { Kind = kind, CanPreview = false, ReasonId = ReasonTooLarge, ReadLimitBytes = cap };
        }

        // When preview is allowed, the whole entry is read: the limit equals its size.
        return new PreviewPlan { Kind = kind, CanPreview = true, ReasonId = ReasonOk, ReadLimitBytes = size };
    }

    private static readonly string[] TextExtensions = { "txt", "md", "csv", "html", "htm", "rtf" };

    private static bool IsTextExtension(string fileName)
    {
        // Only the text after the last dot counts, lower-cased. "Notes.TXT" matches, "a.tar.gz" is
        // checked as "gz", and "a." or a name with no dot gives false.
        var dot = fileName.LastIndexOf('.');
        if (dot < 0 || dot == fileName.Length - 1) return false;
        var extension = fileName.Substring(dot + 1).ToLowerInvariant();
        return TextExtensions.Any(candidate => extension == candidate);
    }
}

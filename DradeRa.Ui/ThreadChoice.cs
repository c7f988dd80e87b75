/*
 * Turns a ThreadPreset into a worker count, a label, a one-line note and a warning flag, reading
 * core and thread figures from ParallelRunner. The first three switches cover the same three
 * presets and throw ArgumentOutOfRangeException for any other value, so a new preset must be added
 * to each of them.
 */
using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>압축에 쓸 일꾼 수의 고름(권장·하나·코어 전부).</summary>
public static class ThreadChoice
{
    /// <summary>
    /// 고름을 일꾼 수로 바꿉니다 — 권장은 0, 하나는 1, 코어 전부는 최대 일꾼 수입니다.
    /// </summary>
    public static int ToThreadCount(ThreadPreset preset)
    {
        switch (preset)
        {
            case ThreadPreset.Recommended:
                // The Recommended preset hands 0 to the caller as the count, while its label shows
                // ParallelRunner.RecommendedThreads.
                return 0;

            case ThreadPreset.One:
                return 1;

            case ThreadPreset.AllCores:
                // This reads ParallelRunner.MaxThreads at call time, so it matches the figure
                // LabelOf shows for the same preset.
                return ParallelRunner.MaxThreads;

            default:
                throw new ArgumentOutOfRangeException(nameof(preset));
        }
    }

    /// <summary>고름에 보일 이름.</summary>
    public static string LabelOf(ThreadPreset preset)
    {
        switch (preset)
        {
            case ThreadPreset.Recommended:
                return $"권장 (일꾼 {ParallelRunner.RecommendedThreads}개)";

            case ThreadPreset.One:
                return "하나만 (느리지만 조용함)";

            case ThreadPreset.AllCores:
                return $"코어 전부 ({ParallelRunner.MaxThreads}개)";

            default:
                throw new ArgumentOutOfRangeException(nameof(preset));
        }
    }

    /// <summary>고름의 설명 한 줄.</summary>
    public static string NoteOf(ThreadPreset preset)
    {
        switch (preset)
        {
            case ThreadPreset.Recommended:
                return "코어 하나를 남겨 둡니다. 압축하는 동안에도 다른 일을 할 수 있습니다.";

            case ThreadPreset.One:
                return "다른 일에 방해가 가장 적습니다. 대신 오래 걸립니다.";

            case ThreadPreset.AllCores:
                return "권장하지 않습니다. 압축하는 동안 다른 일이 버벅입니다.";

            default:
                throw new ArgumentOutOfRangeException(nameof(preset));
        }
    }

    /// <summary>코어가 둘 이상인 기계에서 코어 전부를 고르면 경고합니다.</summary>
    public static bool IsDiscouraged(ThreadPreset preset)
    {
        if (preset != ThreadPreset.AllCores)
        {
            return false;
        }

        // On a machine reporting fewer than two cores, AllCores is not flagged, even though NoteOf
        // still advises against it.
        return ParallelRunner.CoreCount >= 2;
    }
}

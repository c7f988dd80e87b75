/*
 * Gives the UI one place for split-volume names and overwrite prompts. Naming, listing existing
 * pieces and span text are all delegated to SplittingStream in Core. OverwriteQuestion builds a
 * prompt from a list of existing pieces, or returns null when there is nothing to ask.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DradeRa.Ui;

// 조각 이름을 한곳에서 맞춥니다.
public static class VolumeTargets
{
    public static string PieceName(string archivePath, int index)
        => DradeRa.Core.Io.SplittingStream.VolumePath(archivePath, index);

    public static IReadOnlyList<string> Names(string archivePath, int count)
    {
        var list = new List<string>();
        // Pieces are numbered from 1; a count of zero or less gives an empty list.
        for (var i = 1; i <= count; i++) list.Add(PieceName(archivePath, i));
        return list;
    }
    public static IReadOnlyList<string> Existing(string archivePath)
        => DradeRa.Core.Io.SplittingStream.ExistingVolumes(archivePath, 0, null);

    // 나누기를 정했을 때만 덮어쓸 조각을 묻습니다.
    public static string OverwriteQuestion(string archivePath, long volumeSize)
    {
        // When no split size is set, null means no question is asked.
        if (volumeSize <= 0) return null;
        return OverwriteQuestion(Existing(archivePath));
    }

    // Existing() 또는 StaleAfter() 의 명단을 직접 받는 모양.
    public static string OverwriteQuestion(IReadOnlyList<string> existing)
    {
        if (existing == null || existing.Count == 0) return null;
        // The prompt states the count and the span of existing piece names.
        return "같은 이름의 조각이 이미 " + existing.Count.ToString(CultureInfo.InvariantCulture) + "개 있습니다 (" + Span(existing) + "). 덮어쓸까요? " +
               "이번에 조각이 더 적게 나오면 남는 예전 조각은 치웁니다.";
    }

    public static string Span(IReadOnlyList<string> pieces) => DradeRa.Core.Io.SplittingStream.SpanText(pieces);

    // 방금 쓴 조각(written 개) 뒤에 남은 예전 조각 명단.
    public static IReadOnlyList<string> StaleAfter(string archivePath, int written, System.Func<string, bool> exists)
        => DradeRa.Core.Io.SplittingStream.ExistingVolumes(archivePath, written, exists);
    public static IReadOnlyList<string> Existing(string archivePath, System.Func<string, bool> exists)
        => DradeRa.Core.Io.SplittingStream.ExistingVolumes(archivePath, 0, exists);
}

using System;
using System.Collections.Generic;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Ops;
using DradeRa.Core.Text;
using DradeRa.Ui;

namespace DradeRa.Cli;

/// <summary>Plain-text explanations about ZIP entry-name handling.</summary>
internal static class ZipNameNotes
{
    const string CodePageHint =
        "-cp:번호 로 직접 정해 주세요 (보기: -cp:949 한국어 · -cp:932 일본어 · -cp:936 중국어 간체 · -cp:65001 유니코드)";

    public static void PrintHintAfterList(CodePageDecision decision, int entryCount)
    {
        // The hint is printed only when at least one entry was listed and the code page was a
        // guess, not a chosen one.
        if (entryCount <= 0 || !ZipNames.IsGuess(decision)) return;
        Console.WriteLine($"  ↳ 이름 글자표는 짐작한 것입니다. 이름이 이상하면 {CodePageHint}");
    }

    public static void PrintAfterExtract(CodePageDecision? decision, int totalCount)
    {
        // A null decision or zero entries prints nothing at all.
        if (decision is null || totalCount <= 0 || !ZipNames.IsGuess(decision)) return;
        Console.WriteLine($"이름 글자표: {Labels.CodePageName(decision.CodePage)} " +
                          $"({Labels.DetectionSourceName(decision.Source)}) — 짐작한 것입니다. 이름이 이상하면 {CodePageHint}");
    }

    /// <summary>Lists entries whose saved name will differ from the archive name.</summary>
    public static void PrintWillRename(List<string> notes)
    {
        // A null or empty list prints nothing.
        if (notes is null || notes.Count == 0) return;
        Console.WriteLine($"풀 때 이름을 바꿔 저장할 항목: {notes.Count}개 " +
                          "(윈도우에서 쓸 수 없거나 속기 쉬운 이름입니다 — 손상이 아닙니다)");
        // At most 20 entries are printed and the rest are only counted; with 25 notes, 20 lines
        // are shown and then "… 5".
        int show = notes.Count < 20 ? notes.Count : 20;
        for (int i = 0; i < show; i++) Console.WriteLine("  - " + notes[i]);
        if (notes.Count > show) Console.WriteLine($"  … 그 밖 {notes.Count - show}개");
    }

    public static List<string> WillRenameOf(ExtractResult result)
    {
        var notes = new List<string>();
        // Only entries flagged NameFixed are collected, each as "Name → SavedAs".
        for (int i = 0; i < result.Renamed.Count; i++)
            if (result.Renamed[i].NameFixed) notes.Add(result.Renamed[i].Name + " → " + result.Renamed[i].SavedAs);
        return notes;
    }

    public static void PrintUnwritable(List<string> issues)
    {
        if (issues.Count == 0) return;
        Console.WriteLine($"풀 수 없는 이름: {issues.Count}개");
        int show = issues.Count < 20 ? issues.Count : 20;
        for (int i = 0; i < show; i++) Console.WriteLine("  - " + issues[i]);
        if (issues.Count > show) Console.WriteLine($"  … 그 밖 {issues.Count - show}개");
        Console.WriteLine("⚠ 위 항목은 내용이 성해도 풀 때 건너뜁니다. " +
                          "이름 글자가 깨져 보이면 글자표를 " + CodePageHint);
    }
}

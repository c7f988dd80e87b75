/*
 * Maps each code point of the text to a glyph id in the font bytes and asks TrueTypeSubset to keep
 * only those glyphs. It then writes both fonts into a fresh temp folder and loads them with WPF's
 * GlyphTypeface to compare outlines glyph by glyph. The result is one status line with the byte
 * sizes, kept and total glyphs, how many used glyphs draw identically, and how many of up to 40
 * unused glyphs are blank in the subset but drawn in the original. Failures return a message
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using DradeRa.Core.Formats.Fonts;

namespace DradeRa.App;

/// <summary>
/// 글꼴 자르기 검증 — 글에 쓰인 글리프만 남기고, 남긴 글리프의 그림이 원본과 같은지 한 줄로 알린다.
/// </summary>
internal static class FontSubsetCheck
{
    internal static string Run(string fontPath, string text)
    {
        if (!File.Exists(fontPath)) return "글꼴 파일이 없습니다: " + fontPath;

        byte[] original;
        try { original = File.ReadAllBytes(fontPath); }
        catch (Exception ex) { return "글꼴을 못 읽었습니다: " + ex.Message; }

        var glyphs = new List<int>();
        // seen removes duplicates while glyphs keeps first-appearance order; seen is reused below
        // to skip used glyphs when sampling blanks. For example, "aa가" yields two ids, not three.
        var seen = new HashSet<int>();
        foreach (var cp in CodePoints(text))
        {
            var g = TrueTypeFont.GlyphOf(original, cp);
            // Ids of 0 or below are dropped, so characters the font cannot map add nothing.
            if (g > 0 && seen.Add(g)) glyphs.Add(g);
        }
        if (glyphs.Count == 0) return "남길 글리프가 없습니다 (글자를 못 찾았습니다)";

        var r = TrueTypeSubset.KeepOnly(original, glyphs, false);
        if (!r.Ok) return "못 잘랐습니다: " + r.Error;

        // 같은 글리프의 그림이 진짜 같은지를 윈도 글꼴 해석기로 본다.
        var dir = Path.Combine(Path.GetTempPath(), "dradera-fontcut-" + Guid.NewGuid().ToString("N"));
        var origPath = Path.Combine(dir, "원본.ttf");
        var subsetPath = Path.Combine(dir, "자른것.ttf");
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(origPath, original);
            File.WriteAllBytes(subsetPath, r.Font);

            // 잘린 글꼴을 남길 자리를 받았으면 그곳에도 한 벌 쓴다
            var outPath = Environment.GetEnvironmentVariable("DRADERA_FONTCUT_OUT");
            if (!string.IsNullOrEmpty(outPath))
            {
                // A failed copy is ignored so the comparison still runs.
                try { File.WriteAllBytes(outPath, r.Font); } catch { }
            }

            GlyphTypeface originalFace, subset;
            try
            {
                // GlyphTypeface is built from a file Uri, which is why both fonts are first
                // written to disk.
                originalFace = new GlyphTypeface(new Uri(origPath));
                subset = new GlyphTypeface(new Uri(subsetPath));
            }
            catch (Exception ex)
            {
                return "윈도가 글꼴을 못 읽었습니다: " + ex.GetType().Name + " " + ex.Message;
            }

            int same = 0;
            var mismatch = new List<int>();
            foreach (var gid in glyphs)
            {
                // OutlineOf turns empty or failing outlines into "", so two glyphs that both fail
                // count as the same.
                string a = OutlineOf(originalFace, gid), b = OutlineOf(subset, gid);
                if (a == b) same++;
                else if (mismatch.Count < 3) mismatch.Add(gid);
            }
            // 잘린 글꼴 쪽, 이 글에는 없는 글리프가 실제로 비었는지 — 앞쪽 40개만 본다.
            int blank = 0, sampled = 0;
            // Starts at 1 to skip glyph 0. A glyph counts as blanked only if the subset is empty
            // where the original is not, so glyphs empty in both, like a space, are not counted.
            for (int gid = 1; gid < r.TotalGlyphs && sampled < 40; gid++)
            {
                if (seen.Contains(gid)) continue;
                sampled++;
                if (OutlineOf(subset, gid).Length == 0 && OutlineOf(originalFace, gid).Length > 0) blank++;
            }

            var sb = new System.Text.StringBuilder();
            sb.Append(original.Length.ToString("N0", CultureInfo.InvariantCulture)).Append("바이트 → ")
              .Append(r.Font.Length.ToString("N0", CultureInfo.InvariantCulture)).Append("바이트 · 남긴 글리프 ")
              .Append(r.KeptGlyphs.ToString(CultureInfo.InvariantCulture)).Append('/')
              .Append(r.TotalGlyphs.ToString(CultureInfo.InvariantCulture))
              .Append(" · 그림이 같은 것 ").Append(same.ToString(CultureInfo.InvariantCulture)).Append('/')
              .Append(glyphs.Count.ToString(CultureInfo.InvariantCulture))
              .Append(" · 비운 것 ").Append(blank.ToString(CultureInfo.InvariantCulture)).Append('/')
              .Append(sampled.ToString(CultureInfo.InvariantCulture));
            if (mismatch.Count > 0)
                sb.Append(" · 다른 글리프 ").Append(string.Join(",", mismatch));
            return sb.ToString();
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the returned message.
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    private static string OutlineOf(GlyphTypeface face, int gid)
    {
        try
        {
            // Outlines are taken at em size 100 with hinting size 0, and equality is a comparison
            // of their invariant-culture path strings.
            var g = face.GetGlyphOutline((ushort)gid, 100.0, 0.0);
            return g == null || g.IsEmpty() ? "" : g.ToString(CultureInfo.InvariantCulture);
        }
        catch { return ""; }
    }

    private static IEnumerable<int> CodePoints(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            // A valid surrogate pair such as U+1F600 yields one code point and skips its second
            // char. A lone surrogate is yielded as its own char value.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                yield return char.ConvertToUtf32(s[i], s[i + 1]);
                i++;
            }
            else yield return s[i];
        }
    }
}

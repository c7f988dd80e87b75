/*
 * Replaces a search string, ignoring case, only in the visible text of HTML, and copies every tag,
 * comment, script block and style block through unchanged. Apply walks the HTML with one index.
 * Each run that starts at '<' is copied as it is, and each text run up to the next '<' goes to
 * ReplaceInSegment. ReplaceInSegment adds its matches to a running total that Apply passes by ref.
 * Both strings are escaped first, so they compare against, and produce, the entity form the text
 * holds.
 */
using System;
using System.Text;

namespace DradeRa.Core.Documents
{
    /// <summary>HTML 의 보이는 글만 찾아 바꿉니다 (글 바꾸기 · 전자책).</summary>
    public static class HtmlTextReplace
    {
        /// <summary>글 속 <paramref name="find"/> 을(를) 모두 바꿉니다.</summary>
        public static ReplaceResult Apply(string html, string find, string replace)
        {
            // A null or empty html gives an empty string rather than null. An empty find gives the
            // input back untouched with a count of zero.
            if (html == null || html.Length == 0)
                return new ReplaceResult { Text = string.Empty, Count = 0 };
            if (find == null || find.Length == 0)
                return new ReplaceResult { Text = html, Count = 0 };
            // A null replace deletes every match.
            if (replace == null) replace = string.Empty;
            // 글 속의 & < > 는 &amp; &lt; &gt; 로 적혀 들어 있다 — 찾는 글도 바꿀 글도 그 꼴로 맞춘다.
            find = Escape(find);
            // Escaping the replacement keeps it from adding markup: "<b>" goes in as "&lt;b&gt;".
            replace = Escape(replace);

            var sb = new StringBuilder();
            int count = 0;
            int i = 0;
            int length = html.Length;
            while (i < length)
            {
                char c = html[i];
                if (c == '<')
                {
                    // A comment is copied through its closing "-->" (end + 3 includes those three
                    // characters). When a comment has no end, the rest of the document is copied
                    // and no more text is replaced.
                    if (i + 4 <= length
                        && string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
                    {
                        int end = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                        if (end < 0)
                        {
                            sb.Append(html, i, length - i);
                            break;
                        }
                        sb.Append(html, i, end + 3 - i);
                        i = end + 3;
                        continue;
                    }
                    // From "<script" to the '>' that ends the first "</script" after it,
                    // everything is copied as it is, so script code is never changed. A missing
                    // close copies the rest and stops.
                    if (i + 7 <= length
                        && html.Substring(i, 7).Equals("<script", StringComparison.OrdinalIgnoreCase))
                    {
                        int end = html.IndexOf("</script", i + 7, StringComparison.OrdinalIgnoreCase);
                        if (end < 0) { sb.Append(html, i, length - i); break; }
                        int gt = html.IndexOf('>', end);
                        if (gt < 0) { sb.Append(html, i, length - i); break; }
                        sb.Append(html, i, gt + 1 - i);
                        i = gt + 1;
                        continue;
                    }
                    if (i + 6 <= length
                        && html.Substring(i, 6).Equals("<style", StringComparison.OrdinalIgnoreCase))
                    {
                        int end = html.IndexOf("</style", i + 6, StringComparison.OrdinalIgnoreCase);
                        if (end < 0) { sb.Append(html, i, length - i); break; }
                        int gt = html.IndexOf('>', end);
                        if (gt < 0) { sb.Append(html, i, length - i); break; }
                        sb.Append(html, i, gt + 1 - i);
                        i = gt + 1;
                        continue;
                    }

                    // An ordinary tag runs up to the first '>'. Text after a '<' that has no '>'
                    // is copied as it is.
                    int tagEnd = html.IndexOf('>', i + 1);
                    if (tagEnd < 0)
                    {
                        sb.Append(html, i, length - i);
                        break;
                    }
                    sb.Append(html, i, tagEnd + 1 - i);
                    i = tagEnd + 1;
                    continue;
                }

                // A text run ends just before the next '<'. Matches therefore never span a tag:
                // with find "ab", "a<i>b" is left alone.
                int stop = html.IndexOf('<', i);
                if (stop < 0) stop = length;
                string seg = html.Substring(i, stop - i);
                sb.Append(ReplaceInSegment(seg, find, replace, ref count));
                i = stop;
            }

            return new ReplaceResult { Text = sb.ToString(), Count = count };
        }

        static string Escape(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Scans from left to right for matches that do not overlap. Each match is replaced and
        /// counted. For "aaa" with find "aa", this gives the replacement followed by "a", and the
        /// count rises by 1.
        /// </summary>
        static string ReplaceInSegment(string segment, string find, string replace, ref int count)
        {
            if (segment.Length == 0) return segment;
            var sb = new StringBuilder();
            int at = 0;
            int n = segment.Length;
            int findLen = find.Length;
            while (at < n)
            {
                int hit = segment.IndexOf(find, at, StringComparison.OrdinalIgnoreCase);
                if (hit < 0)
                {
                    sb.Append(segment, at, n - at);
                    break;
                }
                sb.Append(segment, at, hit - at);
                sb.Append(replace);
                count++;
                // Resuming past the whole match keeps a replacement that contains find from being
                // matched again.
                at = hit + findLen;
            }
            return sb.ToString();
        }
    }
}

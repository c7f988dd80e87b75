/*
 * Sorts a Korean status sentence into a tone (plain, bad or ok) by looking for phrase lists in the
 * part of the sentence that states the outcome. Read first cuts the text at the location label and
 * empties quoted runs. JudgedText then rewrites each " · " clause so that names, file names and
 * labels cannot supply words, while bad-looking notes inside them still can. The phrase checks run
 * in a fixed order, and the first hit decides the verdict. The other members are string scanners
 * that share the static phrase arrays and the Hangul final-consonant arithmetic.
 */
namespace DradeRa.Ui;

public static class StatusTones
{
    /// <summary>
    /// Phrase that keeps a sentence plain even when its first clause reads as done; Read tests for
    /// it in the not-done check.
    /// </summary>
    private const string AskedJobNotDone = "는 하지 않았습니다";
    /// <summary>
    /// Final-consonant indexes as Jongseong computes them, compared against a syllable in CouldNot
    /// and EndsLikeDone.
    /// </summary>
    private const int SsJong = 20;
    private const int NJong = 4;

    /// <summary>
    /// Read-only views of the same arrays Read consults, so callers see the live phrase lists.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> BadWords => Bad;
    public static System.Collections.Generic.IReadOnlyList<string> RefusedWords => Refused;
    public static System.Collections.Generic.IReadOnlyList<string> CaveatWords => Caveats;

    public static StatusTone Of(string said) => Read(said).Tone;

    /// <summary>
    /// Order matters: a bad phrase beats a stop, a stop beats an inability, and so on down the
    /// list. Each return also hands back the matched word and the judged text. The second argument
    /// is set only on the ok path.
    /// </summary>
    public static StatusVerdict Read(string said)
    {
        if (string.IsNullOrWhiteSpace(said))
            return new StatusVerdict(StatusTone.Plain, false, string.Empty, string.Empty);
        if (IsProgress(said))
            return new StatusVerdict(StatusTone.Plain, false, "하는 중", string.Empty);
        var outcome = OutcomePart(said);
        var core = JudgedText(outcome);
        var word = FirstOf(core, Bad);
        if (word != null) return new StatusVerdict(StatusTone.Bad, false, word, core);
        var stopped = FirstOf(core, Stopped);
        if (stopped != null) return new StatusVerdict(StatusTone.Plain, false, stopped, core);
        word = CouldNot(core);
        if (word != null) return new StatusVerdict(StatusTone.Bad, false, word, core);
        word = FirstOf(core, Nothing);
        if (word != null) return new StatusVerdict(StatusTone.Plain, false, word, core);
        word = FirstOf(core, Refused);
        if (word != null) return new StatusVerdict(StatusTone.Bad, false, word, core);
        // This is searched in the outcome rather than the judged text, so it still counts when
        // JudgedText dropped the clause part that held it.
        word = FirstOf(outcome, Unknown);
        if (word != null) return new StatusVerdict(StatusTone.Plain, false, word, core);
        var skippedToo = FirstOf(core, NotDone);
        // A not-done phrase makes the sentence plain unless the first clause already reads as
        // done. In that case it only raises the caveat flag further down, except when the
        // asked-job phrase is present.
        if (skippedToo != null && (!DoneHead(core) || core.Contains(AskedJobNotDone, StringComparison.Ordinal)))
            return new StatusVerdict(StatusTone.Plain, false, skippedToo, core);
        // With no listed success phrase, a done-style ending still wins, and the placeholder
        // becomes the reported word.
        var winner = FirstOf(core, Ok) ?? (EndsLikeDone(core) ? "…ㅆ습니다" : null);
        return winner != null
            ? new StatusVerdict(StatusTone.Ok,
                skippedToo != null || FirstOf(core, Caveats) != null || outcome.Contains("⚠", StringComparison.Ordinal),
                winner, core)
            : new StatusVerdict(StatusTone.Plain, false, string.Empty, core);
    }

    /// <summary>
    /// Only text before the location label is judged, and quoted content is blanked, so a path or a
    /// quoted name holding a bad word cannot turn the tone.
    /// </summary>
    private static string OutcomePart(string said)
    {
        var where = said.IndexOf("위치:", StringComparison.Ordinal);
        return BlankQuoted(where >= 0 ? said[..where] : said);
    }

    /// <summary>
    /// For "name: note" clauses whose head ends in a label word, only the head is judged. For a
    /// clean statement head, the note adds back only its spaced parentheses and bad-looking runs.
    /// Text before "대신 " is dropped when it holds no bad word, apart from the hand-over reason.
    /// </summary>
    private static string JudgedText(string text)
    {
        var pieces = new System.Text.StringBuilder(text.Length);
        foreach (var item in text.Split(" · ", StringSplitOptions.RemoveEmptyEntries))
        {
            var clause = DropAttachedParens(item);
            var judged = clause;
            var colon = ColonAt(clause);
            if (colon >= 0)
            {
                var head = clause[..colon];
                var note = clause[(colon + 1)..];
                if (IsNameLabel(head))
                {
                    judged = head;
                }
                else if (IsStatement(head) && FirstBad(head) == null)
                {
                    // Produces a shape like "head (x) 못 읽음", where any other note text is
                    // discarded.
                    judged = head + SpacedParens(note) + OursInNamePosition(WithoutSpacedParens(note));
                }
            }
            var asked = judged.IndexOf("대신 ", StringComparison.Ordinal);
            if (asked >= 0 && FirstBad(WithoutHandOverReason(judged[..asked])) == null)
                judged = judged[asked..];
            if (pieces.Length > 0) pieces.Append(" · ");
            pieces.Append(judged.Trim());
        }
        return pieces.ToString();
    }

    private static string WithoutHandOverReason(string before) => before.Replace("못 읽어", string.Empty, StringComparison.Ordinal);

    private static bool IsProgress(string said)
    {
        var ask = said.IndexOf("... ", StringComparison.Ordinal);
        // The `ask > 0` test keeps the index in range. A "니다" before the ellipsis means a finished
        // sentence precedes it, so the text is not progress.
        return ask > 0 && said[ask - 1] == '중' && said.IndexOf("니다", 0, ask, StringComparison.Ordinal) < 0;
    }

    /// <summary>
    /// Only a colon followed by a space or ending the clause counts. In "12:30" or "C:\x" the colon
    /// is not a break.
    /// </summary>
    private static int ColonAt(string clause)
    {
        for (var at = 0; at < clause.Length; at++)
            if (clause[at] == ':' && (at + 1 == clause.Length || clause[at + 1] == ' '))
                return at;
        return -1;
    }

    private static bool IsNameLabel(string head)
    {
        var core = head.TrimEnd();
        foreach (var end in NameLabelEnds)
            if (core.EndsWith(end, StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool IsStatement(string head)
    {
        var core = head.TrimEnd();
        if (core.EndsWith(")", StringComparison.Ordinal))
        {
            // A parenthesis at position 0 is left alone, so a head that is wholly parenthesised is
            // tested as is.
            var atOpen = core.LastIndexOf('(');
            if (atOpen > 0) core = core[..atOpen].TrimEnd();
        }
        return core.EndsWith("니다", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns each group that starts the text or follows a space, each with a leading space. An
    /// unclosed group runs to the end because MatchingParen falls back to the last index.
    /// </summary>
    private static string SpacedParens(string value)
    {
        var written = new System.Text.StringBuilder();
        var at = 0;
        while (at < value.Length)
        {
            if (value[at] == '(' && (at == 0 || value[at - 1] == ' '))
            {
                var close = MatchingParen(value, at);
                written.Append(' ').Append(value, at, close - at + 1);
                at = close + 1;
                continue;
            }
            at++;
        }
        return written.ToString();
    }

    private static string WithoutSpacedParens(string value)
    {
        var kept = new System.Text.StringBuilder(value.Length);
        var at = 0;
        while (at < value.Length)
        {
            if (value[at] == '(' && (at == 0 || value[at - 1] == ' '))
            {
                at = MatchingParen(value, at) + 1;
                continue;
            }
            kept.Append(value[at]);
            at++;
        }
        return kept.ToString();
    }

    /// <summary>
    /// Parentheses glued to the previous character, such as "name(2)", are removed. They come back
    /// as " (note)" only when OursInNamePosition finds a bad-looking run inside them.
    /// </summary>
    private static string DropAttachedParens(string clause)
    {
        if (clause.IndexOf('(') < 0) return clause;
        var kept = new System.Text.StringBuilder(clause.Length);
        for (var at = 0; at < clause.Length;)
        {
            if (clause[at] == '(' && at > 0 && clause[at - 1] != ' ')
            {
                var close = MatchingParen(clause, at);
                // When the group is unclosed, `close` is the last index, and `end` moves past it
                // so the last character stays in the note.
                var end = clause[close] == ')' ? close : close + 1;
                var note = OursInNamePosition(clause.Substring(at + 1, Math.Max(0, end - at - 1))).Trim();
                if (note.Length > 0) kept.Append(" (").Append(note).Append(')');
                at = close + 1;
                continue;
            }
            kept.Append(clause[at]);
            at++;
        }
        return kept.ToString();
    }

    /// <summary>
    /// The text is split at the earliest break. On a tie, a name-slot mark wins, because it is
    /// checked first and FindBreak needs a strictly earlier position. A bad run is kept only if it
    /// has a count, ends as a statement, or holds "니다" after a note break. The run that follows a
    /// name break is otherwise treated as a name.
    /// </summary>
    private static string OursInNamePosition(string text)
    {
        if (FirstBad(text) == null) return string.Empty;
        var picked = new System.Text.StringBuilder();
        var nextIsNamePosition = true;
        var at = 0;
        // `<=` lets a trailing break yield a final empty run, which Substring(at) returns without
        // error.
        while (at <= text.Length)
        {
            var cut = -1;
            var cutLen = 0;
            var cutIsName = false;
            FindBreak(text, at, NameSlotBreaks, true, ref cut, ref cutLen, ref cutIsName);
            FindBreak(text, at, NoteSlotBreaks, false, ref cut, ref cutLen, ref cutIsName);
            var run = (cut < 0 ? text.Substring(at) : text.Substring(at, cut - at)).Trim().TrimEnd('…').TrimEnd();
            var ours = AfterFileName(run);
            if (FirstBad(ours) != null && (HasCount(ours)
                                           || (!nextIsNamePosition && ours.Contains("니다", StringComparison.Ordinal))
                                           || EndsAsStatement(ours)))
                picked.Append(' ').Append(ours.Trim());
            if (cut < 0) break;
            nextIsNamePosition = cutIsName;
            at = cut + cutLen;
        }
        return picked.ToString();
    }

    private static bool EndsAsStatement(string run) =>
        run.TrimEnd(' ', '.', '…', ')').EndsWith("니다", StringComparison.Ordinal);

    private static void FindBreak(string text, int from, string[] marks, bool nameSlot, ref int cut, ref int cutLen, ref bool nextIsName)
    {
        foreach (var mark in marks)
        {
            var at = text.IndexOf(mark, from, StringComparison.Ordinal);
            // The strict `<` keeps the earlier mark when two marks are found at the same spot.
            if (at >= 0 && (cut < 0 || at < cut))
            {
                cut = at;
                cutLen = mark.Length;
                nextIsName = nameSlot;
            }
        }
    }

    /// <summary>
    /// Strips everything up to the last file-name-like token. For "report.pdf 못 읽음", the dot is at
    /// 6 and the extension scan stops at the space at 10, so the result is " 못 읽음".
    /// </summary>
    private static string AfterFileName(string run)
    {
        for (var at = run.LastIndexOf('.'); at > 0; at = run.LastIndexOf('.', at - 1))
        {
            var end = at + 1;
            while (end < run.Length && end - at <= 8 && IsExtensionChar(run[end])) end++;
            var atTheEnd = end == run.Length || run[end] == ' ' || run[end] == ')';
            if (end > at + 1 && atTheEnd) return run[end..];
        }
        return run;
    }

    private static bool IsExtensionChar(char ch) =>
        ch is >= 'a' and <= 'z' || ch is >= 'A' and <= 'Z' || ch is >= '0' and <= '9' || ch == '_';

    /// <summary>
    /// A digit run, an optional single space, then a counter character. "3 개" and "3개" count, but
    /// "3 x" does not.
    /// </summary>
    private static bool HasCount(string text)
    {
        const string counters = "개건장쪽곳줄번명회";
        for (var at = 0; at < text.Length; at++)
        {
            if (text[at] is < '0' or > '9') continue;
            var end = at;
            while (end < text.Length && text[end] is >= '0' and <= '9') end++;
            if (end < text.Length && text[end] == ' ') end++;
            if (end < text.Length && counters.IndexOf(text[end]) >= 0) return true;
            at = end;
        }
        return false;
    }

    /// <summary>
    /// Only the first " · " clause before any " (" is tested, so later clauses cannot make the head
    /// read as done.
    /// </summary>
    private static bool DoneHead(string judged)
    {
        var cut = judged.IndexOf(" · ", StringComparison.Ordinal);
        var head = cut >= 0 ? judged[..cut] : judged;
        var parens = head.IndexOf(" (", StringComparison.Ordinal);
        if (parens >= 0) head = head[..parens];
        return FirstOf(head, NotDone) == null && (FirstOf(head, Ok) != null || EndsLikeDone(head));
    }

    /// <summary>
    /// If the group is unbalanced, the last index is returned, so callers treat the rest of the
    /// text as inside it.
    /// </summary>
    private static int MatchingParen(string text, int open)
    {
        for (var depth = 0; open < text.Length; open++)
        {
            if (text[open] == '(') depth++;
            else if (text[open] == ')' && --depth == 0) return open;
        }
        return text.Length - 1;
    }

    private static string BlankQuoted(string text)
    {
        text = BlankPair(text, '「', '」');
        text = BlankPair(text, '«', '»');
        text = BlankPair(text, '“', '”');
        text = BlankSame(text, '"');
        return BlankSame(text, '\'');
    }

    /// <summary>
    /// An opener without a later closer is copied as is. Each matched pair keeps its two marks with
    /// nothing between them.
    /// </summary>
    private static string BlankPair(string text, char open, char close)
    {
        if (text.IndexOf(open) < 0) return text;
        var kept = new System.Text.StringBuilder(text.Length);
        for (var at = 0; at < text.Length;)
        {
            if (text[at] == open)
            {
                var end = text.IndexOf(close, at + 1);
                if (end > at)
                {
                    kept.Append(open).Append(close);
                    at = end + 1;
                    continue;
                }
            }
            kept.Append(text[at]);
            at++;
        }
        return kept.ToString();
    }

    private static string BlankSame(string text, char quote)
    {
        var count = 0;
        for (var at = 0; at < text.Length; at++)
            if (IsQuoteMark(text, at, quote)) count++;
        // Nothing is blanked unless the marks pair up evenly. For `say "a"` the count is 2 and the
        // result is `say ""`.
        if (count < 2 || count % 2 != 0) return text;
        var kept = new System.Text.StringBuilder(text.Length);
        var inside = false;
        for (var at = 0; at < text.Length; at++)
            if (IsQuoteMark(text, at, quote))
            {
                inside = !inside;
                kept.Append(quote);
            }
            else if (!inside)
            {
                kept.Append(text[at]);
            }
        return kept.ToString();
    }

    private static bool IsQuoteMark(string text, int at, char quote)
    {
        if (text[at] != quote) return false;
        // A mark between two letters or digits, like the apostrophe in "don't", is not a quote.
        var joinedLeft = at > 0 && char.IsLetterOrDigit(text[at - 1]);
        var joinedRight = at + 1 < text.Length && char.IsLetterOrDigit(text[at + 1]);
        return !(joinedLeft && joinedRight);
    }

    /// <summary>
    /// Returns the first array entry found anywhere in the text, so array order, not text position,
    /// picks the reported word.
    /// </summary>
    private static string? FirstOf(string text, string[] words)
    {
        foreach (var word in words)
            if (text.Contains(word, StringComparison.Ordinal)) return word;
        return null;
    }

    private static string? FirstBad(string text) => FirstOf(text, Bad) ?? CouldNot(text);

    /// <summary>
    /// Each "못 " is followed by a Hangul run. For a run ending in "습니다", the syllable before that
    /// ending is tested. Otherwise runs ending in '는' or '면' are skipped and the last syllable is
    /// tested. A match returns "못 " plus the run.
    /// </summary>
    private static string? CouldNot(string text)
    {
        const string mark = "못 ";
        for (var at = text.IndexOf(mark, StringComparison.Ordinal); at >= 0; at = text.IndexOf(mark, at + 1, StringComparison.Ordinal))
        {
            var start = at + mark.Length;
            var end = start;
            while (end < text.Length && IsHangul(text[end])) end++;
            if (end <= start) continue;
            var word = text[start..end];
            if (word.EndsWith("습니다", StringComparison.Ordinal))
            {
                if (word.Length >= 4 && Jongseong(word[^4]) == SsJong) return mark + word;
                continue;
            }
            if (word[^1] is '는' or '면') continue;
            if (Jongseong(word[^1]) == NJong) return mark + word;
        }
        return null;
    }

    private static bool IsHangul(char ch) => ch is >= '\uAC00' and <= '\uD7A3';

    /// <summary>
    /// Standard Unicode Hangul composition: syllables are laid out 28 per initial and medial pair,
    /// so the remainder gives the final-consonant index. The function returns -1 for any other
    /// character.
    /// </summary>
    private static int Jongseong(char ch) => IsHangul(ch) ? (ch - '\uAC00') % 28 : -1;

    private static bool EndsLikeDone(string said)
    {
        for (var at = said.IndexOf("습니다", StringComparison.Ordinal); at >= 0; at = said.IndexOf("습니다", at + 1, StringComparison.Ordinal))
        {
            if (at < 1) continue;
            var before = said[at - 1];
            // '있' is excluded even though it has the tested final.
            if (Jongseong(before) == SsJong && before != '있') return true;
        }
        return false;
    }

    private static readonly string[] Bad =
    {
        "실패", "못했습니다", "못 했습니다", "못해", "못한", "못 하는", "못 합니다", "못 엽니다", "못 풉니다",
        "못 읽", "못 만", "못 찾", "맞지 않습니다", "막아 두었습니다", "잘못", "오류", "손상", "잘렸",
        "넘었습니다", "풀 수 없는 이름"
    };

    private static readonly string[] Stopped = { "멈췄습니다", "그만두었습니다", "그만뒀습니다" };

    private static readonly string[] Refused = { "바꾸지 않았습니다", "되지 않았습니다" };

    private static readonly string[] Nothing = { "바뀐 것이 없습니다", "것이 하나도 없습니다" };

    private static readonly string[] NotDone = { "않았습니다", "않으셨습니다" };

    private static readonly string[] Unknown = { "알 수 없습니다" };

    private static readonly string[] Ok =
    {
        "했습니다", "됐습니다", "풀었습니다", "열었습니다", "지웠습니다", "옮겼습니다", "바꿨습니다",
        "담았습니다", "만들었습니다", "이상 없습니다"
    };

    /// <summary>
    /// A match here does not change the ok tone; it only sets the caveat flag.
    /// </summary>
    private static readonly string[] Caveats = { "건너뜀", "건너뛰", "건너뛴", "건너뜁", "이름을 고쳐", "⚠" };

    private static readonly string[] NameLabelEnds = { "위치", "곳", "파일", "폴더", "자리", "경로", "이름", "보기" };

    /// <summary>
    /// A break from this list marks the next run as a name position; a break from the next list
    /// marks it as a note.
    /// </summary>
    private static readonly string[] NameSlotBreaks = { " → ", ": " };

    private static readonly string[] NoteSlotBreaks = { ",", " — ", " - ", " / " };
}

/*
 * Turns the process's command-line arguments into a StartupPlan and passes that plan between
 * instances as relay text. A StartupPlan holds one action, an optional format and a list of paths.
 * Parse reads the arguments. ToRelayLines writes a plan as a header line followed by key-prefixed
 * lines. FromRelayLines reads those lines back, and it also accepts headerless lines as a bare
 * list of paths to open. EscapeRelay and UnescapeRelay keep each path and format on a single relay
 * line by percent-encoding line breaks and a few other characters as four hex digits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DradeRa.Ui
{
    /// <summary>
    /// Shell contract: the command-line arguments the shell verbs pass, and the relay lines
    /// a second instance hands to the running one.
    /// </summary>
    public static class StartupArgs
    {
        /// <summary>
        /// FromRelayLines reads the key-prefixed form only when the first line equals this exactly;
        /// a first line with the same tag but any other text is refused.
        /// </summary>
        public const string RelayHeader = "#dradera-relay 2";

        public static StartupPlan Parse(string[] args)
        {
            StartupPlan plan = new StartupPlan();
            if (args == null) return plan;

            // Flags are matched case-sensitively, and a later action flag replaces an earlier one,
            // so "--zip --test" yields Test; --selftest is a separate flag and leaves the action
            // alone.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--selftest") plan.SelfTest = true;
                else if (a == "--here") plan.Action = StartupAction.ExtractHere;
                else if (a == "--to") plan.Action = StartupAction.ExtractToFolder;
                else if (a == "--zip") plan.Action = StartupAction.Compress;
                else if (a == "--test") plan.Action = StartupAction.Test;
                else if (a == "--open") plan.Action = StartupAction.Open;
                else if (a == "--img-resize") plan.Action = StartupAction.ImageResize;
                else if (a == "--img-pdf") plan.Action = StartupAction.ImagesToPdf;
                else if (a == "--encode") plan.Action = StartupAction.MediaTools;
                else if (a == "--audio") plan.Action = StartupAction.MediaConvert;
                else if (a == "--subtitle") plan.Action = StartupAction.MediaSubtitle;
                else if (a == "--pdf-edit") plan.Action = StartupAction.PageEditor;
                else if (a == "--pdf-merge") plan.Action = StartupAction.PdfMerge;
                else if (a == "--pdf-image") plan.Action = StartupAction.PdfToImage;
                else if (a == "--doc-text") plan.Action = StartupAction.DocToText;
                else if (a.StartsWith("--pack:", StringComparison.Ordinal))
                {
                    string f = a.Substring("--pack:".Length);
                    // An empty suffix such as "--pack:" sets no action and is recorded as unknown;
                    // the format is lowercased, so "--pack:7Z" stores "7z".
                    if (f.Length > 0) { plan.Action = StartupAction.CompressAs; plan.Format = f.ToLowerInvariant(); }
                    else plan.Unknown.Add(a);
                }
                else if (a.StartsWith("--img:", StringComparison.Ordinal))
                {
                    string format = a.Substring("--img:".Length);
                    if (format.Length > 0) { plan.Action = StartupAction.ImageConvert; plan.Format = format.ToLowerInvariant(); }
                    else plan.Unknown.Add(a);
                }
                else if (a.Length > 1 && a[0] == '-')
                {
                    // Any other token of two or more characters starting with '-' is recorded here
                    // rather than taken as a path; a lone "-" falls through to Paths.
                    plan.Unknown.Add(a);
                }
                else
                {
                    plan.Paths.Add(a);
                }
            }

            // Paths given without an action flag are opened; with --selftest the action stays
            // None.
            if (!plan.SelfTest && plan.Action == StartupAction.None && plan.Paths.Count > 0)
                plan.Action = StartupAction.Open;

            return plan;
        }

        public static string[] SplitStart(string value)
        {
            if (string.IsNullOrEmpty(value)) return Array.Empty<string>();
            // A '|' anywhere makes it the only separator, so spaces inside pieces survive: "a b|c"
            // gives ["a b", "c"], while "a  b" splits on spaces and its empty middle piece is
            // dropped.
            char separator = value.IndexOf('|') >= 0 ? '|' : ' ';
            List<string> parts = new List<string>();
            string[] raw = value.Split(separator, StringSplitOptions.None);
            for (int i = 0; i < raw.Length; i++)
            {
                if (raw[i].Length > 0) parts.Add(raw[i]);
            }
            return parts.ToArray();
        }

        public static List<string> ToRelayLines(StartupPlan plan)
        {
            List<string> lines = new List<string>();
            if (plan == null) return lines;
            lines.Add(RelayHeader);
            // The action is written by its enum name, which FromRelayLines parses back
            // case-sensitively.
            lines.Add("a " + plan.Action);
            if (!string.IsNullOrEmpty(plan.Format)) lines.Add("f " + EscapeRelay(plan.Format));
            for (int i = 0; i < plan.Paths.Count; i++)
            {
                // Null paths are skipped; the rest are escaped so that a path holding a line break
                // cannot split into two relay lines.
                if (plan.Paths[i] != null) lines.Add("p " + EscapeRelay(plan.Paths[i]));
            }
            return lines;
        }

        public static StartupPlan FromRelayLines(IReadOnlyList<string> lines)
        {
            if (lines == null || lines.Count == 0) return null;
            StartupPlan plan = new StartupPlan();

            // Another relay version is refused; lines without any header are taken as a
            // plain drop list - v2 is an explicit action, v1 stays a drop list.
            if (!string.Equals(lines[0], RelayHeader, StringComparison.Ordinal))
            {
                // Headerless input keeps every non-empty line, the first one included, as a path.
                if (lines[0].StartsWith("#dradera-relay", StringComparison.Ordinal)) return null;
                for (int i = 0; i < lines.Count; i++)
                {
                    if (!string.IsNullOrEmpty(lines[i])) plan.Paths.Add(lines[i]);
                }
                plan.Action = plan.Paths.Count > 0 ? StartupAction.Open : StartupAction.None;
                return plan;
            }

            bool sawAction = false;
            for (int i = 1; i < lines.Count; i++)
            {
                string line = lines[i] ?? string.Empty;
                // Every line after the header must be a one-letter key, a space and a value; an
                // empty or malformed line rejects the whole relay with null.
                if (line.Length < 2 || line[1] != ' ') return null;
                string rest = line.Substring(2);
                switch (line[0])
                {
                    case 'a':
                        StartupAction action;
                        // IsDefined is needed because TryParse also accepts numeric text such as
                        // "99" that names no member; a repeated 'a' or 'f' line overwrites the
                        // earlier value.
                        if (!Enum.TryParse(rest, false, out action) || !Enum.IsDefined(typeof(StartupAction), action)) return null;
                        plan.Action = action;
                        sawAction = true;
                        break;
                    case 'f':
                        plan.Format = UnescapeRelay(rest);
                        break;
                    case 'p':
                        plan.Paths.Add(UnescapeRelay(rest));
                        break;
                    default:
                        return null;
                }
            }
            // A header with no action line is rejected rather than given a default action.
            if (!sawAction) return null;
            return plan;
        }

        private static string EscapeRelay(string text)
        {
            StringBuilder escaped = null;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // A surrogate counts as lone if it is a low one, since valid pairs are consumed
                // together below, or if it is a high one with no low surrogate after it; lone
                // surrogates are escaped by their code.
                bool lone = char.IsSurrogate(ch)
                    && (!char.IsHighSurrogate(ch) || i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]));
                if (!lone && char.IsHighSurrogate(ch))
                {
                    // A valid pair is appended only once a builder exists; before that it belongs
                    // to the unchanged prefix that is copied when the builder is created.
                    if (escaped != null) escaped.Append(ch).Append(text[i + 1]);
                    i++;
                    continue;
                }
                if (ch == '%' || ch == '\r' || ch == '\n' || ch == '\u0085' || ch == '\u2028'
                    || ch == '\u2029' || ch == '\uFEFF' || ch == '\0' || lone)
                {
                    // The builder starts lazily with the text before i, so text that needs no
                    // escape is returned as the same string.
                    if (escaped == null) escaped = new StringBuilder(text, 0, i, text.Length + 8);
                    // Each escaped char becomes '%' plus four uppercase hex digits: "a%b" becomes
                    // "a%0025b", and a line feed becomes "%000A".
                    escaped.Append('%').Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
                }
                else if (escaped != null) escaped.Append(ch);
            }
            return escaped != null ? escaped.ToString() : text;
        }

        private static string UnescapeRelay(string text)
        {
            // Text without '%' cannot hold an escape and is returned unchanged.
            if (text.IndexOf('%') < 0) return text;
            StringBuilder plain = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                int code;
                // Checking i + 4 < text.Length ensures four characters follow the '%'; a '%'
                // without four hex digits after it is kept literally. Because EscapeRelay encodes
                // every '%', its output round-trips here: "%0025" becomes "%".
                if (ch == '%' && i + 4 < text.Length
                    && int.TryParse(text.AsSpan(i + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                {
                    plain.Append((char)code);
                    i += 4;
                }
                else plain.Append(ch);
            }
            return plain.ToString();
        }
    }
}

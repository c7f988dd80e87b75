using System;
using System.Collections.Generic;
using System.Globalization;

namespace DradeRa.Ui
{
    /// <summary>
    /// The facts one bottom-strip line is built from.
    ///
    /// Callers still decide the words (they know the best label for their archive), but the
    /// separator, the byte units, and the order are decided by <see cref="StatusLine"/>.
    /// </summary>
    public sealed class StatusFacts
    {
        public string Kind { get; set; } = "";
        public int ItemCount { get; set; }
        public long TotalBytes { get; set; }
        public string Detail { get; set; } = "";
        public string Note { get; set; } = "";
    }

    public static class StatusLine
    {
        public const string Separator = " · ";
        public const string Idle = "준비됨";

        public static string Render(StatusFacts f)
        {
            if (f == null) return Idle;
            List<string> parts = new List<string>(5);
            Add(parts, f.Kind);
            // A zero or negative count is left out rather than shown as "0개".
            if (f.ItemCount > 0) parts.Add(f.ItemCount.ToString(CultureInfo.InvariantCulture) + "개");
            Add(parts, Bytes(f.TotalBytes));
            Add(parts, f.Detail);
            Add(parts, f.Note);
            // When every part is blank, the line reads as idle.
            return parts.Count == 0 ? Idle : string.Join(Separator, parts);
        }

        public static string Bytes(long n)
        {
            // Zero or negative sizes give an empty string, which Add then skips.
            if (n <= 0) return "";
            if (n < 1024) return n.ToString(CultureInfo.InvariantCulture) + " B";
            // 1536 gives "1.5 KB". Rounding goes away from zero, so 1280 (1.25 KB) gives "1.3 KB".
            if (n < 1024L * 1024) return Round(n / 1024.0) + " KB";
            if (n < 1024L * 1024 * 1024) return Round(n / (1024.0 * 1024)) + " MB";
            return Round(n / (1024.0 * 1024 * 1024)) + " GB";
        }

        private static string Round(double v)
        {
            return Math.Round(v, 1, MidpointRounding.AwayFromZero).ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static void Add(List<string> parts, string raw)
        {
            // Blank parts are dropped so no doubled separators appear, and kept parts are trimmed.
            if (string.IsNullOrWhiteSpace(raw)) return;
            parts.Add(raw.Trim());
        }
    }
}

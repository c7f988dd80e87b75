/*
 * Checks that the UI font resource really resolves to the font bundled under the application's
 * Fonts folder and that its bold is a real face. Run measures one sample string in the UI font, in
 * the bundled font loaded by pack URI and in a named system font. It then inspects the bundled
 * bold glyph typeface and returns a one-line pass or fail report with the measured widths.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace DradeRa.App
{
    internal static class UiFontCheck
    {
        private const string Sample = "럭스집 DradeRa 0123456789 파일을 여기에 놓으세요";

        public static string Run()
        {
            try
            {
                FontFamily ui = (FontFamily)Application.Current.FindResource("UiFont");
                FontFamily packsrc = new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Pretendard Variable");
                FontFamily malgun = new FontFamily("Malgun Gothic");
                CultureInfo en = CultureInfo.GetCultureInfo("en-US");
                double wUi = Width(ui, FontWeights.Normal);
                double wPack = Width(packsrc, FontWeights.Normal);
                double wMalgun = Width(malgun, FontWeights.Normal);
                double wUiBold = Width(ui, FontWeights.Bold);
                string realName = "없음";
                string sheared = "?";
                // If no bold glyph typeface is found, the name and style labels keep their
                // placeholders and the check fails.
                Typeface deep = new Typeface(packsrc, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                GlyphTypeface g;
                if (deep.TryGetGlyphTypeface(out g))
                {
                    string n;
                    realName = g.Win32FamilyNames.TryGetValue(en, out n) ? n : "?";
                    sheared = g.StyleSimulations == StyleSimulations.None ? "진짜" : "흉내(" + g.StyleSimulations.ToString() + ")";
                }
                // Widths within 0.01 of each other show the resource uses the bundled font; a gap
                // over 1.0 to the system font shows it is not a fallback; bold wider by over 1.0
                // shows the weight is applied.
                bool sameAsUi = Math.Abs(wUi - wPack) < 0.01;
                bool notMalgun = Math.Abs(wUi - wMalgun) > 1.0;
                bool reallyBold = (wUiBold - wUi) > 1.0;
                bool pass = sameAsUi && notMalgun && reallyBold && sheared == "진짜" && realName.StartsWith("Pretendard", StringComparison.Ordinal);
                return (pass ? "통과" : "실패")
                    + " · 실은글꼴=" + realName
                    + " · 화면글꼴과같음=" + (sameAsUi ? "예" : "아니오")
                    + " · 맑은고딕과다름=" + (notMalgun ? "예" : "아니오")
                    + " · 굵게=" + sheared + (reallyBold ? "" : "(폭이 같다)")
                    + " · 폭 " + wUi.ToString("0.0", CultureInfo.InvariantCulture)
                    + "/" + wPack.ToString("0.0", CultureInfo.InvariantCulture)
                    + "/" + wMalgun.ToString("0.0", CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                return "실패 · 못 쟀습니다 - " + ex.Message;
            }
        }
        /// <summary>
        /// Width of Sample at em size 20 and 1.0 pixels per dip; the sample mixes Hangul, Latin
        /// letters and digits, so a fallback for any one script changes the width.
        /// </summary>
        private static double Width(FontFamily family, FontWeight weight)
        {
            FormattedText ft = new FormattedText(
                Sample,
                CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(family, FontStyles.Normal, weight, FontStretches.Normal),
                20,
                Brushes.Black,
                1.0);
            return ft.WidthIncludingTrailingWhitespace;
        }
    }
}

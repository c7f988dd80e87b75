/*
 * Dialog that asks for the part of a file to keep, as a start time and an end time. Check parses
 * both boxes with TimeSpanText, shows the first problem in WhyText and focuses the box at fault.
 * Only when Check passes does OK set DialogResult and expose the parsed values as FromSeconds and
 * ToSeconds. Editing either box hides the message.
 */
using System.Windows;
using DradeRa.Core.Media.Encode;
using System.Windows.Controls;
using System ;
using System . Diagnostics ;
using System . IO ;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace DradeRa.App
{
    public partial class TrimDialog : Window
    {
        public double FromSeconds { get; private set; }

        public double ToSeconds { get; private set; }

        public TrimDialog(string fileName)
        {
            InitializeComponent();
            WhichText.Text = fileName + " 에서 남길 구간";
            OkButton.Click += delegate (object a, RoutedEventArgs b)
            {
                // A failed check leaves the dialog open with its message shown.
                if (Check())
                {
                    DialogResult = true;
                }
            };
            FromBox.TextChanged += delegate
            {
                HideWhy();
            };
            ToBox.TextChanged += delegate
            {
                HideWhy();
            };
            Loaded += delegate
            {
                FromBox.Focus();
            };
        }
        private void HideWhy()
        {
            WhyText.Visibility = Visibility.Collapsed;
        }
        private void Say(string why)
        {
            WhyText.Text = why;
            WhyText.Visibility = Visibility.Visible;
        }
        private bool Check()
        {
            // An empty box counts as 0, so one side may be left blank.
            double from = 0;
            double to = 0;
            string fromText = (FromBox.Text ?? string.Empty).Trim();
            if (fromText.Length > 0)
            {
                string error;
                if (!TimeSpanText.TryParse(fromText, out from, out error))
                {
                    Say("어디부터: " + error);
                    FromBox.Focus();
                    return false;
                }
            }
            string toText = (ToBox.Text ?? string.Empty).Trim();
            if (toText.Length > 0)
            {
                string error;
                if (!TimeSpanText.TryParse(toText, out to, out error))
                {
                    Say("어디까지: " + error);
                    ToBox.Focus();
                    return false;
                }
            }
            // Both sides at zero or less, for example both boxes empty, leaves nothing to cut and
            // is rejected before the range check.
            if (from <= 0 && to <= 0)
            {
                Say("자를 구간을 적어 주세요. 둘 다 비우면 자를 것이 없습니다");
                FromBox.Focus();
                return false;
            }
            // CheckRange returns null when the pair is acceptable and otherwise the text to show.
            string why = TimeSpanText.CheckRange(from, to);
            if (why != null)
            {
                Say(why);
                return false;
            }
            FromSeconds = from;
            ToSeconds = to;
            return true;
        }

        /// <summary>
        /// Fills both boxes and runs the same Check as OK; setting Text fires TextChanged first,
        /// which hides any earlier message.
        /// </summary>
        public bool SelfTestAnswer(string from, string to)
        {
            FromBox.Text = from;
            ToBox.Text = to;
            return Check();
        }

        public string SelfTestWhy()
        {
            // Returns an empty string when no message is showing.
            if (WhyText.Visibility != Visibility.Visible)
            {
                return string.Empty;
            }
            return WhyText.Text ?? string.Empty;
        }
    }
}

/*
 * Window that presents an available update from an UpdateManifest and can download and launch its
 * installer. The constructor fills the version line and the non-blank notes. The update button
 * downloads through UpdateDownloader with progress and cancellation, then starts the saved file
 * through the shell. How the window closed is reported through DialogResult plus Skipped,
 * WantsSettings and InstallerStarted, which the caller reads after it closes. SelfTest builds the
 * window from a fixed manifest and reports what it displays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DradeRa.Core.Update;
using DradeRa.Ui;
using System . Windows.Controls;

namespace DradeRa.App
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateManifest _manifest;

        /// <summary>
        /// Created for each download; the cancel button cancels it while _busy is set.
        /// </summary>
        private CancellationTokenSource _cancel;

        /// <summary>
        /// True while a download runs; it blocks a second start and turns the cancel button into a
        /// stop.
        /// </summary>
        private bool _busy;
        public bool Skipped { get; private set; }

        public bool WantsSettings { get; private set; }
        public bool InstallerStarted { get; private set; }
        public UpdateWindow(UpdateManifest manifest)
        {
            InitializeComponent();
            _manifest = manifest ?? new UpdateManifest();
            VersionLine.Text = "v" + (_manifest.Version.Length > 0 ? _manifest.Version : "0.0.0");
            List<string> notes = new List<string>();
            for (int i = 0; i < _manifest.Notes.Length; i++)
            {
                // Notes are trimmed and blank or null entries dropped; if none remain, the
                // empty-notes line is shown.
                string t = (_manifest.Notes[i] ?? string.Empty).Trim();
                if (t.Length > 0)
                {
                    notes.Add(t);
                }
            }
            NotesList.ItemsSource = notes;
            if (notes.Count == 0)
            {
                NoNotesLine.Visibility = Visibility.Visible;
            }
            UpdateButton.Click += OnUpdateClick;
            CancelButton.Click += OnCancelClick;
            SkipLink.Click += OnSkipClick;
            SettingsLink.Click += OnSettingsClick;
        }
        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            WantsSettings = true;
            DialogResult = false;
            Close();
        }
        private void OnSkipClick(object sender, RoutedEventArgs e)
        {
            Skipped = true;
            DialogResult = false;
            Close();
        }
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // During a download the button only requests cancellation and the window stays open;
            // the download then ends through the failure path in OnUpdateClick.
            if (_busy)
            {
                CancellationTokenSource cs = _cancel;
                if (cs != null)
                {
                    cs.Cancel();
                }
                return;
            }
            DialogResult = false;
            Close();
        }

        private async void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }
            _busy = true;
            UpdateButton.IsEnabled = false;
            SkipLink.IsEnabled = false;
            SettingsLink.IsEnabled = false;
            CancelButton.Content = "그만두기";
            ProgressLine.Visibility = Visibility.Visible;
            ProgressLine.Text = "받는 중입니다…";
            _cancel = new CancellationTokenSource();
            UpdateDownload result;
            try
            {
                // ConfigureAwait(true) resumes on the dispatcher thread so the control updates
                // below run on the thread that owns them; a thrown exception, including
                // cancellation, becomes a failed result.
                result = await DownloadAsync(_cancel.Token).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                result = new UpdateDownload
                {
                    Ok = false,
                    Error = Labels.ErrorText(ex.Message)
                };
            }
            _busy = false;
            CancelButton.Content = "취소";
            SkipLink.IsEnabled = true;
            SettingsLink.IsEnabled = true;
            // On failure the update button is enabled again so the user can retry.
            if (!result.Ok)
            {
                UpdateButton.IsEnabled = true;
                ProgressLine.Text = "받지 못했습니다 - " + result.Error;
                return;
            }
            ProgressLine.Text = "설치를 시작합니다. 럭스집을 닫습니다.";
            try
            {
                // The saved path is opened through the shell, so the handler registered for that
                // file type starts it; DialogResult true then tells the caller the installer is
                // running.
                ProcessStartInfo go = new ProcessStartInfo(result.SavedPath);
                go.UseShellExecute = true;
                Process.Start(go);
                InstallerStarted = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                UpdateButton.IsEnabled = true;
                ProgressLine.Text = "설치기를 띄우지 못했습니다 - " + Labels.ErrorText(ex.Message);
            }
        }
        private async Task<UpdateDownload> DownloadAsync(CancellationToken ct)
        {
            HttpClient http = null;
            try
            {
                http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                // A Progress created here reports on the UI thread; p is a fraction, so 0.437 is
                // truncated to 43%.
                Progress<double> progress = new Progress<double>(delegate (double p)
                {
                    ProgressLine.Text = "받는 중입니다… " + ((int)(p * 100)).ToString(CultureInfo.InvariantCulture) + "%";
                });
                return await UpdateDownloader.RunAsync(http, _manifest.Url, _manifest.Sha256, _manifest.SizeBytes, _manifest.Version, progress, ct).ConfigureAwait(true);
            }
            finally
            {
                // The client is disposed only after the awaited download has finished, whether it
                // succeeded or not.
                if (http != null)
                {
                    http.Dispose();
                }
            }
        }
        public static string SelfTest()
        {
            UpdateManifest m = new UpdateManifest
            {
                Version = "9.9.9",
                Url = "https://updates.example/dradera/DradeRa-9.9.9.msi",
                Sha256 = "00",
                SizeBytes = 123,
                Notes = new string[] { "첫째 바뀐 점", "둘째 바뀐 점", "  ", "셋째 바뀐 점" }
            };
            UpdateWindow w = new UpdateWindow(m);
            int count = 0;
            // Reads the count back from the bound list; of the four notes above, the blank one is
            // dropped, so 3 is expected.
            ICollection ic = w.NotesList.ItemsSource as ICollection;
            if (ic != null)
            {
                count = ic.Count;
            }
            string ver = w.VersionLine.Text;
            bool asked = w.AskLine2.Text.Length > 0;
            string btns = w.UpdateButton.Content?.ToString() + "/"
                + w.CancelButton.Content?.ToString() + "/"
                + w.SkipLink.Content?.ToString() + "/"
                + w.SettingsLink.Content?.ToString();
            // The window is closed without ever being shown.
            w.Close();
            return "지음 · 판=" + ver
                + " · 바뀐점=" + count.ToString(CultureInfo.InvariantCulture) + "줄"
                + " · 물음=" + (asked ? "있음" : "없음")
                + " · 단추=" + btns;
        }
    }
}

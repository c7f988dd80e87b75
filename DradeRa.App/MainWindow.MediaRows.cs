/*
 * Takes dropped paths and shows them either as an opened archive's entry list or as a plain list
 * of files and folders, and runs media joins, the stage's right-click menu and self-test hooks.
 * AcceptPaths sorts the drop and rebuilds the suggested actions, then hands off to LoadArchive or
 * ShowFileList. Both fill _allRows or _rows, _pendingSources and the title and status line.
 * StartMediaJoin checks the output name, then queues a job whose worker probes unknown durations
 * and runs the concat. The worker posts row states and status text back through Dispatcher, using
 * _mediaRowPath to find each source's row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DradeRa.Core.Media.Encode;
using DradeRa.Core.Ops;
using DradeRa.Ui;

namespace DradeRa.App
{
    // 영상·소리 작업, 무대 빠른 메뉴, 자기점검, 놓은 파일·압축파일 열기.
    public partial class MainWindow
    {
        /// <summary>
        /// 합치기 — 두 개 이상의 영상을 나열 순서대로 한 파일로 잇는다.
        /// </summary>
        void StartMediaJoin(List<string> files)
        {
            // A join needs at least two sources, so it stops here before any name or row is
            // touched.
            if (files.Count < 2) { StatusText.Text = "합치려면 둘 이상 놓으세요"; return; }
            string output = (MediaJoinNameBox.Text ?? string.Empty).Trim();
            // An empty name box falls back to DefaultJoinName over the sources.
            if (output.Length == 0) output = DefaultJoinName(files);
            // A bare file name yields an empty directory, so the output must be a full path whose
            // folder already exists; no folder is created here.
            string outParent = Path.GetDirectoryName(output) ?? string.Empty;
            if (outParent.Length == 0 || !Directory.Exists(outParent))
            { StatusText.Text = "합친 파일을 둘 폴더가 없습니다"; return; }
            // 원본을 그 자리에서 덮지 않는다
            if (files.Any(f => string.Equals(f, output, StringComparison.OrdinalIgnoreCase)))
            { StatusText.Text = "합친 파일 이름이 원본과 같습니다 — 다른 이름을 적으세요"; return; }
            // An existing output is never overwritten; " (n)" is appended from 2 upward until a
            // free name turns up, e.g. "D:\v\out.mp4" taken gives "D:\v\out (2).mp4", and if that
            // is taken too, "D:\v\out (3).mp4".
            if (File.Exists(output))
            {
                // 덮지 않는다 — 번호를 붙인 빈 이름을 고른다
                string stem = Path.Combine(outParent, Path.GetFileNameWithoutExtension(output));
                string ext = Path.GetExtension(output);
                // The loop has no upper bound and ends only at the first name that does not exist.
                for (int n = 2; ; n++)
                {
                    string cand = stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")" + ext;
                    if (!File.Exists(cand)) { output = cand; break; }
                }
            }
            // The job works on the object returned by Clone, not on _mediaProfile itself, and
            // FinishMediaProfile is applied to that returned object.
            EncodeProfile profile = _mediaProfile.Clone();
            FinishMediaProfile(profile);
            // 도는 동안 원본 줄마다 같은 말을 낸다
            foreach (EntryRow row in _rows)
                if (_mediaRowPath.ContainsKey(row)) row.PackedText = "합치는 중";
            // Locals captured by the worker lambda: outPath is the name after any renumbering, and
            // sources is a new list so later changes to files do not reach the job.
            string outPath = output;
            List<string> sources = new List<string>(files);
            string mediaJob = AddJob("합치기 모드 " + files.Count.ToString("N0", CultureInfo.InvariantCulture) + "개", JobResource.Cpu);
            // A one-element array passed to MediaJob as well, so the worker's result written to
            // allOk[0] is visible outside the lambda.
            bool[] allOk = new bool[1];
            // 길이는 목록에 등록된 사실에서 먼저 가져오고, 모르는 것은 일감 안에서 잰다
            double[] lens = new double[sources.Count];
            // A length of 0 means unknown and is probed later inside the job.
            for (int i = 0; i < sources.Count; i++)
                lens[i] = _mediaFacts.TryGetValue(sources[i], out ConcatFacts? f) && f != null ? f.DurationSeconds : 0;
            // The ffmpeg path is read on the UI thread before the job starts; an empty path turns
            // probing off.
            string probeWith = _mediaFfmpeg;
            StartOne(mediaJob, "합치는 중", MediaJob(allOk, (step, token) =>
            {
                double joinLength = 0;
                bool lengthKnown = true;
                for (int i = 0; i < lens.Length; i++)
                {
                    // Each unknown length is probed with the argument 20, unless the job is
                    // already cancelled; a null result or an exception leaves it at 0.
                    if (lens[i] <= 0 && probeWith.Length > 0 && !token.IsCancellationRequested)
                    {
                        try { lens[i] = ConcatProbeRunner.Probe(probeWith, sources[i], 20)?.DurationSeconds ?? 0; }
                        catch { /* 결과는 아래의 양 갈림에서 정한다 */ }
                    }
                    if (lens[i] <= 0) lengthKnown = false;
                    joinLength += lens[i];
                }
                // One unknown length discards the whole sum, so progress is not measured against a
                // partial total, e.g. 60, 0 and 30 seconds give 0, while 60 and 30 give 90 and a
                // tick at 45 s notes a fraction of 0.5.
                if (!lengthKnown) joinLength = 0;
                ConcatRunResult jr;
                try
                {
                    jr = ConcatRunner.Run(sources, outPath, string.Empty, profile, 0, token, tick =>
                    {
                        // The fraction is noted on every tick when the total is known;
                        // MediaTickDue only limits how often the status text is rebuilt.
                        if (joinLength > 0) NoteJobFraction(tick.Seconds / joinLength);
                        if (!MediaTickDue()) return;
                        string said = "합치는 중 " + FfmpegProgress.Label(tick, joinLength)
                            + RemainingText(FfmpegProgress.RemainingSeconds(tick, joinLength))
                            + " (Esc 를 누르면 멈춥니다)";
                        NoteMediaTick(said);
                        // The text is set on the UI thread, and only while _busy is still true, so
                        // a late tick cannot overwrite the final message.
                        Dispatcher.BeginInvoke(new Action(() => { if (_busy) StatusText.Text = said; }));
                    });
                }
                catch (Exception error) { jr = new ConcatRunResult { Ok = false, Error = Labels.ErrorText(error.Message) }; }
                allOk[0] = jr.Ok;
                // Every source row gets the same state: "끝" on success, "멈춤" when cancelled,
                // otherwise "못 함".
                string joinState = jr.Ok ? "끝" : (token.IsCancellationRequested ? "멈춤" : "못 함");
                foreach (string f in sources) SetMediaRowState(f, joinState);
                // Success reports the output name, the source count and the note's first line; the
                // extra AAC tag is added only when the note has several lines and mentions the
                // conversion.
                if (jr.Ok)
                    return "하나로 합쳤습니다: " + Path.GetFileName(outPath) + " · " + sources.Count.ToString("N0", CultureInfo.InvariantCulture) + "개"
                        + (jr.Note.Length > 0 ? " · " + FirstLine(jr.Note) : string.Empty)
                        + (jr.Note.Contains('\n') && jr.Note.Contains("AAC 로 바꿨습니다") ? " · 오디오는 AAC 로 바꿈(원본 PCM)" : string.Empty);
                // On cancel the message says whether a partial output file is still on disk.
                if (token.IsCancellationRequested)
                    return File.Exists(outPath)
                        ? "멈췄습니다 — 끝을 못 맺은 파일이 남았습니다: " + outPath
                        : "멈췄습니다 — 끝을 못 맺은 파일은 치웠습니다";
                // Failure shows the first line of the error, with the note's first line in
                // parentheses when there is one.
                return "합치지 못했습니다 - " + FirstLine(jr.Error) + (jr.Note.Length > 0 ? " (" + FirstLine(jr.Note) + ")" : string.Empty);
            }));
        }

        /// <summary>
        /// 원본 경로가 같은 줄의 상태 글을 UI 가닥에서 바꾼다.
        /// </summary>
        void SetMediaRowState(string path, string state)
        {
            // Called from the job's worker, so the change is posted to the UI thread; every row
            // whose path matches, ignoring case, gets the state.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (KeyValuePair<EntryRow, string> pair in _mediaRowPath)
                    if (string.Equals(pair.Value, path, StringComparison.OrdinalIgnoreCase))
                        pair.Key.PackedText = state;
            }));
        }

        // ============================== 무대 빠른 메뉴 ==============================
        //
        // 항목 차림이 쓰임새에 따라 바뀌므로, 메뉴는 열 때마다 고르기 쓰임
        // 상태에서 다시 짠다.

        System.Windows.Controls.ContextMenu BuildMediaContextMenu()
        {
            System.Windows.Controls.ContextMenu menu = new System.Windows.Controls.ContextMenu();
            // The menu is refilled on each Opened, so its items follow the current work mode and
            // selection rather than the state at creation.
            menu.Opened += new RoutedEventHandler((s, e) => FillMediaContextMenu(menu));
            return menu;
        }

        void FillMediaContextMenu(System.Windows.Controls.ContextMenu menu)
        {
            // Cleared first; otherwise each opening would append another copy of every item.
            menu.Items.Clear();
            // Items that act on a selection are disabled, but still shown, when nothing is
            // selected.
            bool haveSel = SelectedMediaFiles().Count > 0;
            if (_mediaMode == MediaWorkMode.PerFilter)
            {
                // 파일마다 설정 쓰임새는 파일마다의 빠른 설정·엮은 틀을 손본다
                AddMediaMenuItem(menu, "고른 파일 빠른 설정…", haveSel, OpenMediaDetail);
                AddMediaMenuItem(menu, "지금 프리셋을 고른 파일에: " + _mediaPresetShown, haveSel, ApplyCommonToSelected);
                AddMediaMenuItem(menu, "따로 설정 지우기", haveSel, ClearOwnMediaSettings);
                menu.Items.Add(new System.Windows.Controls.Separator());
            }
            else if (_mediaMode == MediaWorkMode.Join)
            {
                // 합치기 쓰임새는 나열 순서를 고른다
                AddMediaMenuItem(menu, "위로", haveSel, () => MoveMediaRows(-1));
                // Moves the selected rows one step down, the opposite of the -1 above.
                AddMediaMenuItem(menu, "아래로", haveSel, () => MoveMediaRows(1));
                menu.Items.Add(new System.Windows.Controls.Separator());
            }
            else
            {
                // 공통 — 고르지 않아도 비지 않게
                AddMediaMenuItem(menu, "빠른 설정…", true, OpenMediaDetail);
                menu.Items.Add(new System.Windows.Controls.Separator());
            }
            // These three items are appended in every mode, after that mode's own block.
            AddMediaMenuItem(menu, "파일 재생", haveSel, PlaySelectedMedia);
            AddMediaMenuItem(menu, "파일이 있는 폴더 열기", haveSel, RevealSelectedMedia);
            AddMediaMenuItem(menu, "제거", haveSel, RemoveSelectedMedia);
        }

        static void AddMediaMenuItem(System.Windows.Controls.ContextMenu menu, string header, bool enabled, Action act)
        {
            // The click handler calls act directly; enabling is decided once, when the menu is
            // filled.
            System.Windows.Controls.MenuItem item = new System.Windows.Controls.MenuItem { Header = header, IsEnabled = enabled };
            item.Click += new RoutedEventHandler((s, e) => act());
            menu.Items.Add(item);
        }

        /// <summary>
        /// 고른 파일 재생·폴더 보기·제거 — 빠른 메뉴에서 부른다.
        /// </summary>
        void PlaySelectedMedia()
        {
            // Only the first selected file is played, with the shell picking the program for its
            // type.
            string? file = SelectedMediaFiles().FirstOrDefault();
            if (file == null || IsQuiet()) return;
            try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
            catch (Exception error) { StatusText.Text = "재생하지 못했습니다: " + Labels.ErrorText(error.Message); }
        }

        void RevealSelectedMedia()
        {
            string? file = SelectedMediaFiles().FirstOrDefault();
            if (file == null || IsQuiet()) return;
            // explorer's /select, option opens the containing folder with the file highlighted;
            // the path is quoted for spaces.
            try { Process.Start("explorer.exe", "/select,\"" + file + "\""); }
            catch (Exception error) { StatusText.Text = "폴더를 열지 못했습니다: " + Labels.ErrorText(error.Message); }
        }

        void RemoveSelectedMedia()
        {
            // Refused while a job runs, since the job updates rows through _mediaRowPath.
            if (_busy) { StatusText.Text = "도는 동안에는 뺄 수 없습니다"; return; }
            // The selection is copied to a list first, because removing rows from _rows during the
            // loop can change SelectedItems.
            List<EntryRow> picked = EntryList.SelectedItems.OfType<EntryRow>().ToList();
            int removed = 0;
            foreach (EntryRow row in picked)
            {
                // Rows with no media path are skipped and not counted.
                if (!_mediaRowPath.TryGetValue(row, out string? path)) continue;
                _rows.Remove(row);
                _allRows.Remove(row);
                _mediaRowPath.Remove(row);
                _perFileProfiles.Remove(path);
                // Pending sources are matched ignoring case, while _perFileProfiles is removed by
                // the exact path string.
                _pendingSources.RemoveAll(s => string.Equals(s, path, StringComparison.OrdinalIgnoreCase));
                removed++;
            }
            // Only list entries go; the files on disk are not touched, and a count of 0 is still
            // reported.
            StatusText.Text = removed.ToString(CultureInfo.InvariantCulture) + "개를 목록에서 뺐습니다 (파일은 그대로입니다)";
            RefreshMediaRows();
            RefreshMediaStage();
        }

        /// <summary>
        /// 무엇을 고르고 어느 단추를 누르면 되는지 한 줄로 알린다.
        /// </summary>
        void ShowMediaStartHint()
        {
            // Outside the media view the hint only asks for a drop.
            if (!IsMediaView)
            {
                StatusText.Text = "바꿀 영상이나 오디오를 끌어다 놓으세요";
                return;
            }
            // The start button's label is taken from MediaModes.StartLabel with 0, so the hint
            // names the button as the user sees it.
            StatusText.Text = "영상 " + CurrentMediaFiles().Count.ToString("N0", CultureInfo.InvariantCulture)
                + "개 — 아래 칸에서 방식 · 프리셋 · 빠른 설정을 고르고 「"
                + DradeRa.Ui.MediaModes.StartLabel(_mediaMode, 0) + "」을 누르세요";
        }

        // ============================== 자기점검 엮기 ==============================

        /// <summary>
        /// 세 방식을 차례로 켜고, 방식마다 띠·칸·첫 줄·메뉴 항목·시작 글·저장
        /// 방식을 모아 한 줄로 돌려준다.
        /// </summary>
        public string SelfTestMediaModes()
        {
            // Returns the sentence "영상 무대 아님" instead of switching anything when the media view is
            // not showing.
            if (!IsMediaView) return "영상 무대 아님";
            List<string> parts = new List<string>();
            // Fixed order Same, PerFilter, Join; each pass checks that mode's radio button and
            // then reads back the resulting UI.
            foreach (MediaWorkMode mode in new[] { MediaWorkMode.Same, MediaWorkMode.PerFilter, MediaWorkMode.Join })
            {
                (mode == MediaWorkMode.PerFilter ? ModePerFileRadio : mode == MediaWorkMode.Join ? ModeJoinRadio : ModeSameRadio)
                    .IsChecked = true;
                // A throwaway menu, filled by the same method as the real one, so the item list
                // can be read without opening a popup.
                System.Windows.Controls.ContextMenu dummy = new System.Windows.Controls.ContextMenu();
                // The first row is selected so the menu is built as it would be with a selection.
                if (_rows.Count > 0) EntryList.SelectedItem = _rows[0];
                FillMediaContextMenu(dummy);
                // Only MenuItem headers are joined with "/"; separators are skipped.
                string items = string.Join("/", dummy.Items.OfType<System.Windows.Controls.MenuItem>()
                    .Select(i => i.Header as string ?? string.Empty));
                string rowSample = _rows.Count > 0 ? _rows[0].Location + "|" + _rows[0].PackedText : string.Empty;
                // 띠·칸·저장 글까지 싣는다 — 쓰임새별 차림을 견줄 수 있게
                parts.Add(MediaModes.Key(mode)
                    + "{띠=" + SelfTestKindBar()
                    + " · 칸=" + ColWhere.Header + "," + ColPacked.Header
                    + " · 첫줄=" + rowSample
                    + " · 메뉴=" + items
                    + " · 시작=" + (MediaStartButton.Content)
                    + " · 저장=" + (MediaJoinRow.Visibility == Visibility.Visible ? "파일이름" : "폴더") + "}");
            }
            // The window is left in Same mode afterwards, whatever mode it was in before.
            ModeSameRadio.IsChecked = true;
            return string.Join(" ;; ", parts);
        }

        /// <summary>
        /// 고른 방식·프리셋·저장 위치로 영상 작업을 돌리고, 끝난 뒤 상태 글과
        /// 줄마다의 상태를 돌려준다.
        /// </summary>
        public string SelfTestMediaRun(string mode, string outTarget, string presetName)
        {
            if (!IsMediaView) return "영상 무대 아님";
            DradeRa.Ui.MediaWorkMode m = MediaModes.Parse(mode);
            (m == MediaWorkMode.PerFilter ? ModePerFileRadio : m == MediaWorkMode.Join ? ModeJoinRadio : ModeSameRadio)
                .IsChecked = true;
            // The first preset whose name contains presetName, case-sensitive, is selected; no
            // match keeps the current preset.
            if (presetName.Length > 0)
            {
                List<string>? names = MediaPresetBox.ItemsSource as List<string>;
                if (names != null)
                {
                    int hit = names.FindIndex(n => n.Contains(presetName, StringComparison.Ordinal));
                    if (hit >= 0) MediaPresetBox.SelectedIndex = hit;
                }
            }
            // Join takes outTarget as the output file name; the other modes create it as a folder
            // and send output there instead of next to the sources.
            if (m == MediaWorkMode.Join) MediaJoinNameBox.Text = outTarget;
            else
            {
                Directory.CreateDirectory(outTarget);
                MediaNextToSourceBox.IsChecked = false;
                MediaOutFolderBox.Text = outTarget;
            }
            // 시작한 일이 끝날 때까지 메시지를 돌리며 기다린다
            Task task = StartMediaAsync();
            // A nested dispatcher frame keeps the UI pumping until the task from StartMediaAsync
            // completes; the continuation on the default scheduler ends the frame.
            DispatcherFrame frame = new DispatcherFrame();
            task.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
            // PumpUntilNotBusy, called with 900000, follows the task's completion before any state
            // is read.
            PumpUntilNotBusy(900000);
            // Only media rows are reported, in list order, each by its state text.
            string states = string.Join(",", _rows.Where(r => _mediaRowPath.ContainsKey(r)).Select(r => r.PackedText));
            return StatusText.Text + " :: 상태=" + states;
        }

        /// <summary>
        /// 합치기 방식에서 둘째 줄을 한 칸 올리고, 줄 차례와 원본 차례를
        /// 돌려준다.
        /// </summary>
        public string SelfTestMediaMoveUp()
        {
            // Needs at least two rows to move the second one up.
            if (!IsMediaView || _rows.Count < 2) return "옮길 것이 없음";
            ModeJoinRadio.IsChecked = true;
            // Exactly the second row is selected, so MoveMediaRows(-1) moves only that row.
            EntryList.SelectedItems.Clear();
            EntryList.SelectedItems.Add(_rows[1]);
            MoveMediaRows(-1);
            // Reports both the row order and the pending source order, so the two can be checked
            // against each other.
            return string.Join(",", _rows.Select(r => r.Shown))
                + " :: 떨군차례=" + string.Join(",", _pendingSources.Select(Path.GetFileName));
        }

        /// <summary>
        /// 쓰임새를 바꾸고 지금 쓰임새와 띠를 돌려준다.
        /// </summary>
        public string SelfTestSetMediaMode(string mode)
        {
            if (!IsMediaView) return "영상 무대 아님";
            (MediaModes.Parse(mode) == MediaWorkMode.PerFilter ? ModePerFileRadio
                : MediaModes.Parse(mode) == MediaWorkMode.Join ? ModeJoinRadio : ModeSameRadio).IsChecked = true;
            // Reads _mediaMode back, so the result shows the mode after the radio change rather
            // than the parsed argument.
            return MediaModes.Key(_mediaMode) + " · " + SelfTestKindBar();
        }

        /// <summary>
        /// 지금 도는 일감을 멈추게 한다.
        /// </summary>
        public void SelfTestCancelRunning()
        {
            // Does nothing when there is no cancellation source.
            _cancel?.Cancel();
        }

        /// <summary>ms 뒤부터, 일감이 돌고 있으면 멈추게 한다.</summary>
        public void SelfTestCancelAfter(int ms)
        {
            System.Windows.Threading.DispatcherTimer t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            // Ticks while idle do not stop the timer, so it cancels at the first tick that finds a
            // job running, then stops; if nothing ever runs, it keeps ticking.
            t.Tick += new EventHandler((s, e) => { if (!_busy) return; t.Stop(); SelfTestCancelRunning(); });
            t.Start();
        }

        // ============================== 놓은 파일·압축파일 열기 ==============================

        static string KindKeyOf(FileKind kind)
        {
            // Video and audio share the key "media"; any kind not listed becomes "other".
            switch (kind)
            {
                case FileKind.Archive: return "archive";
                case FileKind.Image: return "image";
                case FileKind.Document: return "document";
                case FileKind.Pdf: return "pdf";
                case FileKind.Video:
                case FileKind.Audio: return "media";
                default: return "other";
            }
        }

        /// <summary>
        /// Display name used in the status line; Video and Audio get separate names here, unlike in
        /// KindKeyOf.
        /// </summary>
        static string KindName(FileKind kind)
        {
            switch (kind)
            {
                case FileKind.Archive: return "압축파일";
                case FileKind.Image: return "그림";
                case FileKind.Document: return "문서";
                case FileKind.Pdf: return "PDF";
                case FileKind.Video: return "영상";
                case FileKind.Audio: return "오디오";
                default: return "파일";
            }
        }

        /// <summary>
        /// 놓은 그림이 모두 같은 형식이면 그 형식의 동작 키를, 아니면 null 을 낸다.
        /// </summary>
        static string? SameFormatAction(IReadOnlyList<string> files, string kindKey)
        {
            // Only image drops qualify; an empty list gives null.
            if (kindKey != "image" || files.Count == 0) return null;
            string? shared = null;
            for (int i = 0; i < files.Count; i++)
            {
                string ext = Path.GetExtension(files[i]).ToLowerInvariant();
                // The three JPEG extensions map to one key, so mixing .jpg and .jfif still counts
                // as one format.
                string? action = ext switch
                {
                    ".jpg" or ".jpeg" or ".jfif" => "image.jpg",
                    ".png" => "image.png",
                    ".webp" => "image.webp",
                    ".avif" => "image.avif",
                    _ => null
                };
                // An unknown extension or a change of format ends the scan with null, e.g. a.JPG
                // and b.jpeg give "image.jpg", but a.jpg and b.png give null at the second file.
                if (action == null || (shared != null && shared != action)) return null;
                shared = action;
            }
            return shared;
        }

        void AcceptPaths(IReadOnlyList<string> paths)
        {
            // When ConfirmLeavePdf returns false the drop is ignored and the current view is left
            // as it was.
            if (!ConfirmLeavePdf())
            {
                StatusText.Text = "그대로 두었습니다. 먼저 「새 파일로 저장」을 눌러 주세요";
                return;
            }
            UndoLink.Visibility = Visibility.Collapsed;
            // Directory.Exists is the predicate used to tell folders from files.
            DropResult drop = DropInbox.Accept(paths, p => Directory.Exists(p));
            if (drop.Files.Count == 0 && drop.Folders.Count == 0)
            {
                StatusText.Text = "받을 수 있는 파일이 없습니다";
                return;
            }
            // 나눠 묶은 압축파일 한 벌이면 첫 조각만 받는다
            string? splitFirst = DropInbox.OneSplitSet(drop.Files, drop.Folders.Count);
            // A drop that forms one split set is accepted again with only its first volume,
            // provided that volume can be opened.
            if (splitFirst != null && ArchiveSession.CanOpen(splitFirst))
                drop = DropInbox.Accept(new[] { splitFirst }, p => Directory.Exists(p));
            // The archive path is taken only for exactly one openable file with no folders.
            bool singleArchive = drop.Files.Count == 1 && drop.Folders.Count == 0 && ArchiveSession.CanOpen(drop.Files[0]);
            DropInbox.SettleSingle(drop, singleArchive);
            _allActions.Clear();
            foreach (SuggestedAction action in drop.Actions) _allActions.Add(action);
            _kindKey = drop.Mixed ? "other" : KindKeyOf(drop.DominantKind);
            // The same-format shortcut is used only when no folders were dropped.
            _sameFormatAction = drop.Folders.Count == 0 ? SameFormatAction(drop.Files, _kindKey) : null;
            RebuildActionList();
            if (singleArchive)
            {
                LoadArchive(drop.Files[0]);
                // If LoadArchive left a current archive, or the name alone marks an archive kind,
                // the archive screen or its error stays; otherwise the plain file list is shown.
                if (_currentArchive.Length > 0 || ArchiveSession.NameOnlyKind(drop.Files[0]) != ArchiveKind.None) return;
            }
            ShowFileList(drop);
        }

        void LoadArchive(string archivePath)
        {
            StatusText.Text = "여는 중...";
            // 연(열려던) 압축파일을 그대로 일감 원본으로 둔다 — 지문 · 압축하기 · 만화책 엮기가 이것을 본다
            _pendingSources.Clear();
            _pendingSources.Add(archivePath);
            // Password state is kept when the same archive is opened again and reset for a
            // different one.
            if (!string.Equals(archivePath, _currentArchive, StringComparison.OrdinalIgnoreCase))
            {
                _archivePassword = null;
                _archiveHasEncrypted = false;
            }
            int codePage = CodePageChoice.Hold(archivePath);
            _archiveNotes.Clear();
            ArchiveSession session = ArchiveSession.Open(archivePath, codePage);
            // A password-related error sets _currentArchive first, then asks for a password and
            // retries the open once with _archivePassword.
            if (session.Error != null && session.Error.Contains("암호", StringComparison.Ordinal))
            {
                _currentArchive = archivePath;
                if (EnsurePassword(true)) session = ArchiveSession.Open(archivePath, codePage, _archivePassword);
            }
            if (session.Error != null)
            {
                // On failure the archive state, code page and rows are cleared and the idle title
                // is restored; repair is offered only when the session allows it and
                // RepairPlan.WorthOffering agrees.
                _currentArchive = string.Empty;
                CodePageChoice.Release();
                _rows.Clear();
                DropHint.Visibility = Visibility.Visible;
                SetOpenedTitle(IdleTagline, null, false);
                StatusText.Text = "열지 못했습니다: " + ReadErrors.Text(session.Error);
                _brokenArchive = session.OffersRepair && RepairPlan.WorthOffering(archivePath) ? archivePath : string.Empty;
                RepairLink.Visibility = _brokenArchive.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_brokenArchive.Length > 0) OfferAction("archive.repair");
                return;
            }
            _brokenArchive = string.Empty;
            RepairLink.Visibility = Visibility.Collapsed;
            // For split sets the first volume, not the dropped path, becomes the current archive.
            _currentArchive = session.SplitFirstVolume.Length > 0 ? session.SplitFirstVolume : archivePath;
            CodePageChoice.HeldIs(_currentArchive);
            _archiveHasEncrypted = session.HasEncrypted;
            DropHint.Visibility = Visibility.Collapsed;
            EntryList.Visibility = Visibility.Visible;
            _kindKey = "archive";
            _sameFormatAction = null;
            _archiveKindLabel = session.KindLabel;
            _archiveEncoding = session.EncodingLine;
            _archiveNotes.AddRange(session.Notes);
            _allActions.Clear();
            foreach (SuggestedAction action in FileTypes.ActionsForOpenedArchive(session.OpenedByContentOnly, archivePath))
                _allActions.Add(action);
            RebuildActionList();
            _rows.Clear();
            _allRows.Clear();
            _rowSizes.Clear();
            _rowSizeUnknown.Clear();
            // Entries are added to _allRows; _rows, cleared above, is not filled in this loop.
            foreach (ArchiveEntryInput entry in session.Entries)
            {
                EntryRow row = new EntryRow
                {
                    Name = entry.Path,
                    Shown = entry.Path,
                    IsDirectory = entry.IsDirectory,
                    SizeText = ArchiveSession.SizeText(entry),
                    PackedText = ArchiveSession.PackedText(entry),
                    DateText = entry.Modified.HasValue
                        ? entry.Modified.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                        : "-"
                };
                _allRows.Add(row);
                // Size maps are keyed by entry path, so a repeated path keeps only the last
                // entry's sizes.
                _rowSizes[row.Name] = entry.Size;
                _rowPacked[row.Name] = entry.CompressedSize;
                // Unknown sizes are tracked for files only, never for directories.
                if (entry.SizeUnknown && !entry.IsDirectory) _rowSizeUnknown.Add(row.Name);
            }
            SearchRow.Visibility = Visibility.Visible;
            SearchBox.Text = string.Empty;
            HideKindWorkspace();
            BuildFolderTree();
            ApplyFilter();
            FitColumns();
            SetOpenedTitle(Path.GetFileName(archivePath), archivePath, false);
            RememberRecent(archivePath);
            // The total sums _rowSizes, so a path repeated in the archive is counted once.
            long totalBytes = 0;
            foreach (KeyValuePair<string, long> pair in _rowSizes) totalBytes += pair.Value;
            StatusFacts facts = new StatusFacts
            {
                Kind = session.KindLabel,
                ItemCount = _allRows.Count,
                TotalBytes = totalBytes,
                Detail = session.EncodingLine,
                Note = ArchiveSession.NoteLine(session)
            };
            StatusText.Text = StatusLine.Render(facts);
        }

        void ShowFileList(DropResult drop)
        {
            // A plain list drops all archive state, including the held code page and notes.
            _allRows.Clear();
            _rowSizes.Clear();
            _rowSizeUnknown.Clear();
            SearchRow.Visibility = Visibility.Collapsed;
            SearchBox.Text = string.Empty;
            _currentArchive = string.Empty;
            CodePageChoice.Release();
            _archiveNotes.Clear();
            _pendingSources.Clear();
            // Pending sources are files then folders, each group in drop order.
            foreach (string file in drop.Files) _pendingSources.Add(file);
            foreach (string folder in drop.Folders) _pendingSources.Add(folder);
            DropHint.Visibility = Visibility.Collapsed;
            HideArchiveWorkspace();
            EntryList.Visibility = Visibility.Visible;
            _kindKey = drop.Mixed ? "other" : KindKeyOf(drop.DominantKind);
            _rows.Clear();
            foreach (string file in drop.Files)
            {
                EntryRow row = new EntryRow { Name = NameOf(file) };
                row.Shown = row.Name;
                row.Location = Path.GetDirectoryName(file) ?? string.Empty;
                // A file whose info cannot be read shows "-" for size and date instead of failing
                // the whole list.
                try
                {
                    FileInfo info = new FileInfo(file);
                    row.SizeText = ByteFormat.Human(info.Length);
                    row.DateText = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                }
                catch
                {
                    row.SizeText = "-";
                    row.DateText = "-";
                }
                row.PackedText = "-";
                _rows.Add(row);
            }
            foreach (string folder in drop.Folders)
            {
                _rows.Add(new EntryRow
                {
                    Name = NameOf(folder) + Path.DirectorySeparatorChar,
                    Shown = NameOf(folder),
                    IsDirectory = true,
                    Location = Path.GetDirectoryName(folder) ?? string.Empty,
                    SizeText = "-",
                    PackedText = "-",
                    DateText = "-"
                });
            }
            int count = drop.Files.Count + drop.Folders.Count;
            // A single item is used as the title and remembered as recent; several give a count
            // title and nothing is remembered.
            if (count == 1)
            {
                bool isFolder = drop.Files.Count == 0;
                string only = isFolder ? drop.Folders[0] : drop.Files[0];
                SetOpenedTitle(NameOf(only), NameOf(only), isFolder);
                RememberRecent(only);
            }
            else
            {
                SetOpenedTitle(count.ToString(CultureInfo.InvariantCulture) + "개를 놓았습니다", null, false);
            }
            // Only files count toward the total; folders and unreadable files add nothing.
            long totalBytes = 0;
            foreach (string file in drop.Files)
            {
                try { totalBytes += new FileInfo(file).Length; }
                catch { /* 크기를 못 읽은 파일은 합계에서 뺀다 */ }
            }
            StatusText.Text = StatusLine.Render(new StatusFacts
            {
                Kind = KindName(drop.Mixed ? FileKind.Other : drop.DominantKind),
                ItemCount = count,
                TotalBytes = totalBytes,
                Note = drop.Mixed ? "여러 종류가 섞여 있습니다" : UnopenableDropNote()
            });
            FitColumns();
            ShowKindWorkspace(drop);
        }
    }
}

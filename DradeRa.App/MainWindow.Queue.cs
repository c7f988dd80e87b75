/*
 * Turns window actions into jobs and runs them one at a time. Queued actions become a PendingWork
 * entry in _work, tied by id to a JobItem in _jobs; RunNext promotes one queued job while the
 * shared lane is free and starts it according to which PendingWork field is set. AddJob, ReportJob
 * and FinishJob keep _jobs and the visible job panel in step, and FinishJob pumps the queue so
 * later work can follow. OnClosing asks whether to stop queued or running work, drops the queue,
 * cancels the running job and polls until it stops or 20 seconds pass, then FinishDeferredClose
 * retries the close. A watcher on the status text shows a coloured dot for success or failure.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DradeRa.Contracts;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;
using DradeRa.Core.Safety;
using DradeRa.Core.Workers;
using DradeRa.Ui;

namespace DradeRa.App;

public partial class MainWindow : Window
{
    private void QueueExtract(ExtractRequest req, string title, bool isTest)
    {
        // A test request never enters the extract queue; only its path, code page and password go
        // on to QueueTest.
        if (isTest) { QueueTest(req.ArchivePath, req.ForcedCodePage, req.Password); return; }

        // Progress becomes a fraction of bytes, e.g. 50 of 200 gives 0.25; a total of 0 gives NaN
        // so no false percentage is shown.
        req.Bytes = new ByteMeter(
            (done, total) => NoteJobFraction(total > 0 ? (double)done / total : double.NaN));
        // The job id is the only link between this PendingWork and its JobItem; RunNext finds the
        // work again through FindWork.
        var job = new PendingWork { Extract = req, JobId = AddJob(title, JobResource.Heavyweight) };
        _work.Add(job);
        // RunNext starts the job now if the lane is free; otherwise it stays queued until a later
        // RunNext.
        RunNext();
    }

    // 시험용: 지금 보관함을 어떻게 풀지 고른 결과를 한 줄로 돌려준다
    public string SelfTestSmartExtract()
    {
        if (_currentArchive.Length == 0) return "압축파일이 없습니다";
        var dest = Path.GetDirectoryName(_currentArchive);
        // For a bare file name such as "a.zip", GetDirectoryName returns an empty string, so the
        // plan is judged against the current folder.
        if (string.IsNullOrEmpty(dest)) dest = ".";
        var names = new List<string>();
        // The names come from the rows currently listed, not from a fresh read of the archive.
        for (var i = 0; i < _allRows.Count; i++) names.Add(_allRows[i].Name);
        var plan = SmartExtract.Decide(_currentArchive, names, dest);
        return plan.Layout + " · 최상위 " + plan.TopLevelCount.ToString(CultureInfo.InvariantCulture)
            + "개 · 폴더[" + plan.WrapFolderName + "] · " + plan.Reason;
    }

    private void DoHash()
    {
        if (_pendingSources.Count == 0) { StatusText.Text = "먼저 파일을 끌어다 놓으세요"; return; }
        // Copied so that sources dropped while the job runs do not change the paths being hashed.
        var paths = new List<string>(_pendingSources);
        var jobId = AddJob($"지문: {paths.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}개", JobResource.Heavyweight);
        StartOne(jobId, "지문 구하는 중", (step, token) =>
        {
            // The SHA-256 pass sets each item's Digest or Error; only items without an error get
            // the full four-hash pass below.
            var r = HashOperation.RunExpanded(paths, HashKind.Sha256, step, token);
            foreach (var k in r.Items)
                if (k.Error is null)
                    try { _hashAll[k.Path] = HashOperation.HashFileAll(k.Path); }
                    catch (Exception ex) { _hashAll[k.Path] = new Dictionary<string, string> { ["sha256"] = k.Digest, ["오류"] = FirstLine(ex.Message) }; }
            // Invoke waits until the rows are built on the UI thread, so the list is filled before
            // the job's summary text is returned.
            Dispatcher.Invoke(() => ShowHash(r));
            return DescribeHash(r);
        });
    }
    private void ShowHash(HashResult r)
    {
        // All three row collections are cleared, so the archive listing is replaced by hash rows,
        // not merged with them.
        _allRows.Clear(); _rowSizes.Clear(); _rows.Clear();
        DropHint.Visibility = Visibility.Collapsed; EntryList.Visibility = Visibility.Visible;
        StatusText.Text = StatusLine.Render(new StatusFacts { Kind = "지문", ItemCount = r.Items.Count,
            Detail = "CRC32 · MD5 · SHA-1 · SHA-256" });
        for (int i = 0; i < r.Items.Count; i++)
        {
            var it = r.Items[i];
            // Archive columns are reused: size goes in the size column, the SHA-256 digest in the
            // packed column, and the error text in the date column.
            var def = new EntryRow
            {
                Name = it.Path,
                SizeText = it.Error is null ? ByteFormat.Human(it.Size) : "-",
                PackedText = it.Error is null ? it.Digest : "읽지 못함",
                DateText = HashSummary.ItemError(it.Error),
            };
            _allRows.Add(def); _rows.Add(def);
            // 네 값 모두 펼침 줄 — 지금 것은 머리에 적혀 두고, 나머지 셋만 곁으로
            if (it.Error is null && _hashAll.TryGetValue(it.Path, out var all))
                foreach (var (label, key) in new[] { ("CRC32", "crc32"), ("MD5", "md5"), ("SHA-1", "sha1") })
                    if (all.TryGetValue(key, out var h))
                    {
                        var sub = new EntryRow { Name = $"    └ {label}", SizeText = string.Empty, PackedText = h, DateText = string.Empty };
                        _allRows.Add(sub); _rows.Add(sub);
                    }
        }
        SearchRow.Visibility = Visibility.Visible; SearchBox.Text = string.Empty;
        // The count includes sub-rows; two fully hashed files give 2 + 3 × 2 = 8.
        SearchCount.Text = _allRows.Count.ToString(CultureInfo.InvariantCulture) + "개";
    }
    private static string DescribeHash(HashResult r) => HashSummary.DescribeHash(r);
    private void DoFindDuplicates()
    {
        if (_pendingSources.Count == 0) { StatusText.Text = "먼저 파일이나 폴더를 끌어다 놓으세요"; return; }
        // The sources are copied when queued, and DoTrashDuplicates later compares them against
        // the roots in the result.
        var job = new PendingWork { Duplicates = new List<string>(_pendingSources) };
        job.JobId = AddJob($"겹친 파일 찾기: {job.Duplicates.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}곳", JobResource.Heavyweight);
        _work.Add(job);
        RunNext();
    }
    // 휴지통으로 보내기 — 묶음마다 하나는 남긴다. 찾기를 새로 하지 않고 그 자리의 목록을 쓴다.
    private void DoTrashDuplicates()
    {
        var found = _lastDuplicates;
        if (found is null || found.Groups.Count == 0) { StatusText.Text = "먼저 「겹친 파일 찾기」를 누르세요"; return; }
        // 찾은 뒤 놓인 것이 바뀌었으면 지난번 찾기는 버린다
        if (!HashSummary.SameSources(found.Roots, _pendingSources))
        {
            _lastDuplicates = null;
            StatusText.Text = "먼저 「겹친 파일 찾기」를 누르세요 (놓인 것이 바뀌었습니다)";
            return;
        }
        // The plan is built from the stored search result, without walking the disk again.
        var plan = DuplicateFinder.PlanTrash(found);   // 보낼 짐은 갈무리한 것에서 세운다, UI 스레드에서
        var doomed = plan.Doomed;
        // 보낼 것이 하나도 없으면 보낼 일도 물을 일도 없다
        if (doomed.Count == 0) { StatusText.Text = HashSummary.NothingToTrash(plan.Changed); return; }
        if (!Confirm(doomed.Count.ToString(CultureInfo.InvariantCulture) + "개를 휴지통으로 보냅니다. 무리마다 하나씩은 남깁니다.",
            "휴지통으로 보내기", "그만두기", "Trash2", false)) { StatusText.Text = "보내지 않았습니다"; return; }
        // Send gets the whole list in one call; its result reports moved and missing paths
        // separately.
        var sent = RecycleBin.Send(doomed);
        // On failure, and on a declined prompt, _lastDuplicates is left as it was, so trashing can
        // be tried again without a new search.
        if (!sent.Ok) { StatusText.Text = "휴지통으로 못 보냈습니다 - " + Labels.ErrorLine(sent.Error); return; }
        StatusText.Text = HashSummary.DescribeTrash(sent.Moved, sent.Missing.Count, plan.Changed);
        // 갈무리한 것은 비운다
        _lastDuplicates = null;
    }
    // 겹친 파일 찾기: 한눈글
    private static string DescribeDuplicates(DuplicateResult r) => HashSummary.DescribeDuplicates(r);

    // 시험용 — 갈무리한 것 위에 보낼 몫을 세우고, 무엇을 보냈을지를 돌려준다
    internal string SelfTestTrashPlan()
    {
        // Runs the same checks and plan as DoTrashDuplicates, but sends nothing and keeps the
        // stored result.
        var found = _lastDuplicates;
        if (found is null) return "찾은 것이 없습니다";
        if (!HashSummary.SameSources(found.Roots, _pendingSources)) return "놓인 것이 바뀌었습니다";
        var plan = DuplicateFinder.PlanTrash(found);
        return "보낼 것 " + plan.Doomed.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "개 · 달라진 것 " + plan.Changed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "개"
            + string.Concat(plan.Doomed.Take(8).Select(p => " | " + p));   // 보낼 몫 전체를 길이 무한정으로 붙이지 않는다
    }

    // 일감 목록을 다시 그린다 — 끝난 것은 빼고, 도는 것과 기다리는 것만 보인다
    private void RefreshJobs()
    {
        // The rows are rebuilt from _jobs on every call, so each state change must be followed by
        // RefreshJobs to show up.
        _jobRows.Clear();
        int waiting = 0;
        int running = 0;
        for (int i = 0; i < _jobs.Items.Count; i++)
        {
            var item = _jobs.Items[i];
            // Finished jobs stay in _jobs but are not drawn, and they are not counted in the
            // header.
            if (item.State == JobState.Succeeded || item.State == JobState.Failed || item.State == JobState.Canceled) continue;
            if (item.State == JobState.Running) running++;
            if (item.State == JobState.Queued) waiting++;
            _jobRows.Add(new JobRow
            {
                Title = item.Title,
                StateText = item.State == JobState.Running ? "도는 중" : "기다림",
                PercentText = item.State == JobState.Running ? item.Percent.ToString(CultureInfo.InvariantCulture) + "%" : string.Empty,
            });
        }
        // With no running or waiting jobs, the panel is hidden and the header is not updated.
        if (_jobRows.Count == 0) { JobPanel.Visibility = Visibility.Collapsed; return; }
        JobPanel.Visibility = Visibility.Visible;
        JobHead.Text = "일감 " + _jobRows.Count.ToString(CultureInfo.InvariantCulture) + "개 · 도는 중 "
            + running.ToString(CultureInfo.InvariantCulture) + " · 기다림 " + waiting.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Ids count up from "j1", "j2" and so on for the window's lifetime; AddJob stores the same
    /// counter in Order, so Order matches the id's number.
    /// </summary>
    private string NewJobId()
    {
        _jobSeq++;
        return "j" + _jobSeq.ToString(CultureInfo.InvariantCulture);
    }

    private string AddJob(string title, JobResource resource)
    {
        var id = NewJobId();
        _jobs.Enqueue(new JobItem { Id = id, Title = title, Resource = resource, State = JobState.Queued, Order = _jobSeq });
        RefreshJobs();
        return id;
    }

    /// <summary>
    /// The id is not used; Pump lets the queue start whatever is next.
    /// </summary>
    private void StartJob(string id) { _jobs.Pump(); RefreshJobs(); }

    // 일감 하나의 진행률을 적는다
    private void ReportJob(string id, int percent) { _jobs.Report(id, percent, null); RefreshJobs(); }

    /// <summary>
    /// Complete, then Pump, so a slot freed by this job can go to the next queued one before the
    /// panel is redrawn.
    /// </summary>
    private void FinishJob(string id, bool ok, string message)
    {
        _jobs.Complete(id, ok, message);
        _jobs.Pump();
        RefreshJobs();
    }

    /// <summary>
    /// The timers are stopped before cleanup so that a pending close-wait or lane retry tick cannot
    /// run against a closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _closeWaitTimer?.Stop();       // 닫힌 뒤 밀린 닫기 시도가 다시 돌지 않게
        _laneRetryTimer?.Stop();       // 짝 기다림도 창과 함께 멎는다
        RunCloseCleanup();
        _caption?.Detach();            // 붙인 훅을 뗀다
        base.OnClosed(e);
    }

    // 닫기의 마지막 처리. 두 길에서 불린다 — 조용히 닫을 때, 그리고 창이 실제로 닫히는 순간.
    private void RunCloseCleanup()
    {
        // FinishDeferredClose reads this flag to tell whether the close it requested actually went
        // through.
        _closeCleanupRan = true;
        // 기다리는 설치 파일이 있으면 지금 넘긴다.
        LaunchPendingInstall();
        // 창 자리를 남긴다.
        SaveWindowPlace();
        CleanOpenTemp();
        CleanComicTemp();              // 만화 임시 파일도 치운다
    }

    /// <summary>
    /// The lane counts as taken when the window's own busy flag or the shared lane is set.
    /// </summary>
    private bool IsLaneTaken() => _busy || _lane.Busy;

    // 아직 멈추지 않은 일이 도는가 — 마무리 중이거나 자리를 내주는 일은 세지 않는다
    private bool IsWorkStillRunning()
    {
        // A lane job that is wrapping up or yielding its turn does not count as running, so
        // closing does not ask about it.
        if (_lane.Busy) return !_lane.WrappingUp && !_lane.CurrentYields;
        return _busy;
    }

    private int QueuedJobCount()
    {
        int count = 0;
        for (int i = 0; i < _jobs.Items.Count; i++)
            if (_jobs.Items[i].State == JobState.Queued) count++;
        return count;
    }

    /// <summary>
    /// Also re-entered from FinishDeferredClose and RequestClose; _inClosing stops a timer tick
    /// from finishing the close while this method is still deciding.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        _inClosing = true;
        try
        {
            // After the user has agreed once, Closing handlers are not raised a second time for
            // the deferred close.
            if (!_closeAlreadyAnswered) base.OnClosing(e);
            // A forced close after the 20-second wait skips every check below.
            if (e.Cancel || _forceClose) return;
            YieldPreview(false);
            var running = IsWorkStillRunning();
            var queued = QueuedJobCount();
            // With nothing running and nothing queued, the close goes ahead at once.
            if (ClosePlan.Decide(running, queued) == CloseStep.CloseNow) return;
            // A second close attempt while a deferred close is waiting is turned down quietly; the
            // timer finishes the job.
            if (_closeWhenIdle) { e.Cancel = true; return; }
            if (!Confirm(ClosePlan.QuestionFor(running, queued), "멈추고 닫기", "계속하기", "TriangleAlert", true))
            {
                e.Cancel = true;
                // Declining leaves queued work in place, and RunNext is posted to run after this
                // handler returns so the queue moves on.
                if (queued > 0) Dispatcher.BeginInvoke(new Action(RunNext));
                return;
            }
            _stoppedWorkToClose = true;
            // Queued work is dropped before the running check, so stopping only queued jobs lets
            // the window close at once.
            DropQueuedWork();
            // Nothing is left running, so the close goes ahead without waiting.
            if (!IsWorkStillRunning()) return;

            // 도는 일을 멈추라 하고, 멎으면 닫는다. 20초 안에 멎지 않으면 그대로 닫는다.
            _closeWhenIdle = true;
            _closeAlreadyAnswered = true;
            e.Cancel = true;
            // The lane is asked first; the window's own cancellation source is used only when the
            // lane does not take the cancel, and an already disposed source is ignored.
            if (!_lane.Cancel())
            {
                try { _cancel?.Cancel(); } catch (ObjectDisposedException) { }
            }
            StatusText.Text = "하던 일을 멈추는 중입니다. 멈추는 대로 닫습니다...";
            // Deadline of 20,000 ms; at 250 ms per tick that is about 80 checks before the close
            // is forced.
            var giveUpAt = Environment.TickCount64 + 20000;
            _closeWaitTimer?.Stop();
            _closeWaitTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _closeWaitTimer.Tick += (_, _) =>
            {
                if (!_closeWhenIdle) { _closeWaitTimer?.Stop(); return; }
                // Keeps waiting while the lane is still taken and the deadline has not passed.
                if (IsLaneTaken() && Environment.TickCount64 < giveUpAt) return;
                // Still taken at the deadline: _forceClose makes the next OnClosing return at
                // once, so the window closes anyway.
                if (IsLaneTaken()) _forceClose = true;
                FinishDeferredClose();
            };
            _closeWaitTimer.Start();
        }
        finally
        {
            _inClosing = false;
        }
    }

    // 기다리는 일감을 모두 거두고, 그 짝도 지운다
    private void DropQueuedWork()
    {
        // Walks from the end; the inner loop removes from _work, and a backward walk keeps the
        // indices it has not reached valid.
        for (int i = _jobs.Items.Count - 1; i >= 0; i--)
        {
            var item = _jobs.Items[i];
            if (item.State != JobState.Queued) continue;
            _jobs.Cancel(item.Id);
            for (int k = _work.Count - 1; k >= 0; k--)
                if (string.Equals(_work[k].JobId, item.Id, StringComparison.Ordinal)) _work.RemoveAt(k);
        }
        RefreshJobs();
    }

    private void FinishDeferredClose()
    {
        // Called while OnClosing is on the stack, so it does nothing; a later timer tick tries
        // again.
        if (_inClosing) return;
        _closeWaitTimer?.Stop();
        _closeWhenIdle = false;
        RequestClose();
        // Reset only after RequestClose returns, so that the OnClosing it triggers still skips
        // base.OnClosing.
        _closeAlreadyAnswered = false;
        // Cleanup did not run, so the window stayed open; the close flags are cleared and queued
        // work resumes.
        if (!_closeCleanupRan)
        {
            // 닫히지 않았다 — 멈췄던 것을 풀고 남은 일을 이어 간다
            _stoppedWorkToClose = false;
            _forceClose = false;
            RunNext();
        }
    }

    private void RequestClose()
    {
        // In the quiet state the close is simulated by calling OnClosing directly, and cleanup
        // runs only if nothing cancels it.
        if (IsQuiet())
        {
            var args = new CancelEventArgs();
            OnClosing(args);
            if (!args.Cancel) RunCloseCleanup();
            return;
        }
        try { Close(); }
        catch (InvalidOperationException) { }   // 이미 닫히는 중인 창은 다시 닫을 수 없다
    }

    // 짝을 다른 쪽이 쥐고 있으면, 놓일 때까지 잠깐씩 살피다가 다음 일을 돌린다.
    private void RetryWhenForeignHolderLeaves()
    {
        // Only one retry timer runs at a time; further calls while it is waiting do nothing.
        if (_laneRetryTimer is not null) return;
        _laneRetryTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _laneRetryTimer.Tick += (_, _) =>
        {
            // Keeps waiting while the window is marked busy but the lane is free, meaning the busy
            // flag is held by something other than the lane.
            if (_busy && !_lane.Busy) return;
            _laneRetryTimer?.Stop();
            _laneRetryTimer = null;
            RunNext();
        };
        _laneRetryTimer.Start();
    }

    private PendingWork? FindWork(string jobId)
    {
        // Matches ids ordinally and returns the first match; ids from NewJobId do not repeat.
        for (int i = 0; i < _work.Count; i++)
            if (string.Equals(_work[i].JobId, jobId, StringComparison.Ordinal)) return _work[i];
        return null;
    }

    // 다음 일거리 하나를 돌린다. 일거리는 한 짝을 나눠 쓰므로 둘이 겹치지 않는다.
    private void RunNext()
    {
        // The preview gives up its hold whenever queued work is waiting, even if the lane turns
        // out to be taken.
        if (!_closeWhenIdle && QueuedJobCount() > 0) YieldPreview(false);
        // Only one job runs at a time, and no new job starts while a close is waiting for work to
        // stop.
        if (IsLaneTaken() || _closeWhenIdle) return;
        var next = _jobs.PumpOne();
        RefreshJobs();
        if (next is null) return;
        var id = next.Id;
        var work = FindWork(id);
        // A promoted job without matching work is failed, and RunNext recurses to the next one;
        // each round completes one job, so the recursion ends.
        if (work is null)
        {
            _jobs.Complete(id, false, "짝을 찾지 못했습니다");
            RefreshJobs();
            RunNext();
            return;
        }
        // The work fields are tried in a fixed order, and the first one that is set decides what
        // runs.
        if (work.Body is not null) { StartOne(work.JobId, work.What, work.Body); return; }
        if (work.Compress is not null)
        {
            var compress = work.Compress;
            StartOneCore(work.JobId, "압축하는 중", (step, token) =>
            {
                var result = CompressOperation.Run(compress, step, token);
                // The ZIP password note is added after a " · " separator only when the job notes
                // ask for it for this result and format.
                var note = JobNotes.SaysZipPasswordNote(result, compress.Format) ? ZipAes.InteropWarning(compress.Password) : string.Empty;
                return DescribeCompress(result) + (note.Length > 0 ? " · " + note : string.Empty);
            }, false, null, false);
            return;
        }
        if (work.Convert is not null)
        {
            var convert = work.Convert;
            StartOne(work.JobId, "형식 바꾸는 중", (step, token) => DescribeConvert(ArchiveConvert.Run(convert, step, token)));
            return;
        }
        if (work.Image is not null)
        {
            var image = work.Image;
            var workerName = work.ImageWorker;
            var what = IsOcrJob(work.Image) ? "글자 읽는 중" : "그림 손질 중";
            StartOneCore(work.JobId, what, (step, token) =>
            {
                // Missing progress values become 0 and are cast to int before being passed to the
                // step callback.
                var ran = WorkerHost.Run(WorkerHost.ResolvePath(workerName), image,
                    p => step((int)p.Current.GetValueOrDefault(), (int)p.Total.GetValueOrDefault(), p.CurrentItem ?? string.Empty),
                    token);
                // Comic temp files are cleared after every image run, whether or not it succeeded.
                CleanComicTemp();
                return DescribeImage(ran, image.Op, image.Output ?? string.Empty);
            }, false, null, false);
            return;
        }
        if (work.Edit is not null)
        {
            var plan = work.Edit;
            var path = work.EditArchive;
            // A pending save entry for this plan is taken out on the UI thread before the job
            // starts, so it is handled only once.
            if (_editSaves.TryGetValue(plan, out var putBack)) _editSaves.Remove(plan);
            StartOne(work.JobId, "고치는 중", (step, token) =>
            {
                if (putBack is not null)
                {
                    // If the save target is gone, the edit is not run at all; AfterEditSave gets a
                    // null result together with the reason.
                    var gone = putBack.WhyNotThere();
                    var put = gone is not null ? null : ArchiveEditOperation.Run(path, plan);
                    var told = string.Empty;
                    // The summary is built on the UI thread and carried back through the captured
                    // variable.
                    Dispatcher.Invoke(() => { told = AfterEditSave(putBack, put, path, gone); });
                    return told;
                }
                var result = ArchiveEditOperation.Run(path, plan);
                // After a plain edit, the archive is reloaded, and the write is recorded on the
                // edit session only when the result says the archive was written.
                Dispatcher.Invoke(() =>
                {
                    LoadArchive(path);
                    if (_edit is not null && EditSession.WroteArchive(result)) _edit.NoteOurWrite(path);
                });
                return DescribeEdit(result);
            });
            return;
        }
        if (work.Duplicates is not null)
        {
            var roots = work.Duplicates;
            StartOneCore(work.JobId, "겹친 것 찾는 중", (step, token) =>
            {
                // Stores the result on the UI thread; the trash action is offered only when groups
                // were found and the dropped sources have not changed since the search.
                var result = DuplicateFinder.Run(roots, true, step, token);
                Dispatcher.Invoke(() =>
                {
                    _lastDuplicates = result;
                    // 겹친 것이 있고 놓인 것이 그대로면 휴지통 보내기를 띠에 더한다
                    if (result.Groups.Count > 0 && HashSummary.SameSources(result.Roots, _pendingSources)) OfferAction("file.trashdupes");
                });
                return DescribeDuplicates(result);
            }, false, null, false);
            return;
        }
        if (work.Test is not null)
        {
            var test = work.Test;
            StartOne(work.JobId, "검사 중", (step, token) => RunTestWork(test, step, token));
            return;
        }
        if (work.Extract is not null)
        {
            var req = work.Extract;
            var extractJobId = work.JobId;
            StartOne(work.JobId, "푸는 중", (step, token) =>
            {
                var result = ExtractOperation.Run(req, step, token);
                // The password outcome is judged, knowing whether a password was given, before the
                // summary text is made.
                NoteJobPassword(req.Password, PasswordRetry.Judge(result, !string.IsNullOrEmpty(req.Password)));
                NoteJobFacts(extractJobId, result);
                return ExtractSummary.Render(result, req.ArchivePath);
            });
        }
    }

    // 알림말 옆 동그라미: 없음·됐다·안 됐다 셋으로만 갈린다
    private void WatchStatusText()
    {
        // Every change to StatusText.Text runs ShowStatusTone, so status writes anywhere in the
        // window update the dot.
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock))
            ?.AddValueChanged(StatusText, (_, _) => ShowStatusTone(StatusText.Text ?? string.Empty));
    }
    private void ShowStatusTone(string said)
    {
        var tone = StatusTones.Of(said);
        if (tone == StatusTone.Null) { StatusDot.Visibility = Visibility.Collapsed; return; }
        // A resource reference is used, so the dot follows later changes to the Success or Danger
        // resources.
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, tone == StatusTone.Good ? "Success" : "Danger");
        StatusDot.ToolTip = tone == StatusTone.Good ? "됐습니다" : "안 됐습니다";
        StatusDot.Visibility = Visibility.Visible;
    }

    // 시험용: 지금 비쳐진 점의 색을 갈래로 돌려준다
    public string SelfTestStatusDot()
    {
        if (StatusDot.Visibility != Visibility.Visible) return "점 없음";
        // Any fill that is not a solid brush matching the Success colour, including Danger, reads
        // as the failure dot.
        return StatusDot.Fill is SolidColorBrush b && FindResource("Success") is SolidColorBrush good && b.Color == good.Color
            ? "점 됨" : "점 안됨";
    }

    /// <summary>
    /// Shorthand for StartOneCore with its final flag set to true, unlike the compress, image and
    /// duplicate jobs, which pass false.
    /// </summary>
    private void StartOne(string jobId, string what, Func<OpProgress, CancellationToken, string> body)
        => StartOneCore(jobId, what, body, false, null, true);
}

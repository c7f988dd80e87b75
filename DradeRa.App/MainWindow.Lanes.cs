/*
 * Runs background jobs one at a time through the shared `_lane` and keeps the window's job list,
 * status line, progress bar, title and taskbar in step with them. StartOneCore either gets a
 * ticket and runs the body on a thread-pool task, or parks the job as a PendingWork in `_work` and
 * marks it Queued. Each run's Finish delegate runs on the UI thread, where it releases the ticket,
 * records the outcome, settles the archive password, and then finishes a deferred close or calls
 * RunNext. Preview runs enter as yielding; YieldPreview waits a bounded time for such a body to
 * end and finishes it inline. The internal SelfTest methods drive these paths with probe bodies
 * and PumpUntil, and they return Korean summary lines built from the shared counters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DradeRa.Core;
using DradeRa.Core.Ops;
using DradeRa.Ui;

namespace DradeRa.App
{
    public partial class MainWindow : Window
    {
        /// <summary>일감 줄에서 고른 일 하나를 길에 올리고 일감 줄을 갱신한다.
        /// 길이 차 있으면 채비(PendingWork)로 세워 두고 false 를 돌려준다.
        /// yields=true 인 일(미리 보기)은 TryEnterYielding 으로 올라 진짜 일이 오면 비켜 준다.
        /// afterOnUi 는 일이 말을 내놓은 뒤 화면 스레드에서 한 번 더 손질한다.
        /// </summary>
        private bool StartOneCore(string jobId, string what,
            Func<OpProgress, CancellationToken, string> body,
            bool yields, Func<string, string> afterOnUi, bool aboutArchive)
        {
            // While a close is waiting for work to end, a new job is cancelled in the job list and
            // never started. Returning false tells the caller nothing ran.
            if (_closeWhenIdle) // 끄는 길: 새 일은 돌리지 않고 줄에서 지운다.
            {
                _jobs.Cancel(jobId);
                RefreshJobs();
                return false;
            }
            // A real job first asks any preview on the lane to step aside. runNextAfter is false
            // so that finishing the preview here does not start queued work ahead of this job.
            if (!yields)
            {
                YieldPreview(runNextAfter: false);
            }
            // When `_busy` is set but the lane is not busy, the window is held by something
            // outside the lane, so no ticket is tried and ticket stays null. Otherwise, yielding
            // jobs enter through TryEnterYielding and real jobs through TryEnter.
            var ticket = _busy && !_lane.Busy ? null : (yields ? _lane.TryEnterYielding() : _lane.TryEnter());
            if (ticket == null)
            {
                // A refused preview is dropped; nothing is parked for it.
                if (yields)
                {
                    return false;
                }
                // An existing PendingWork for this id is reused, so re-parking a job adds no
                // duplicate entry. Its body and label are overwritten by the latest call.
                var pending = FindWork(jobId);
                if (pending == null)
                {
                    pending = new PendingWork { JobId = jobId };
                    _work.Add(pending);
                }
                pending.Body = body;
                pending.What = what;
                // The password is captured only the first time the job is parked, so later
                // re-parks keep that first value. It is null when no archive is open, that is,
                // when `_currentArchive` is empty.
                if (!pending.KnowsPasswordAtCall)
                {
                    pending.KnowsPasswordAtCall = true;
                    pending.PasswordAtCall = _currentArchive.Length > 0 ? _archivePassword : null;
                }
                var title = string.Empty;
                // Finds the job's title and turns a Running entry back into Queued, since the lane
                // refused it. The loop does not break, so every entry with this id is touched and
                // the title comes from the last match.
                for (var i = 0; i < _jobs.Items.Count; i++)
                {
                    var item = _jobs.Items[i];
                    if (!string.Equals(item.Id, jobId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    title = item.Title;
                    if (item.State == JobState.Running)
                    {
                        item.State = JobState.Queued;
                    }
                }
                RefreshJobs();
                StatusText.Text = JobLane.QueuedLine(title);
                // If the lane itself is free, the refusal came from the outside holder caught by
                // the `_busy` check above, so a retry is arranged for when that holder leaves.
                // Otherwise the running job's Finish calls RunNext when it ends.
                if (!_lane.Busy)
                {
                    RetryWhenForeignHolderLeaves();
                }
                return false;
            }
            // A ticket was granted, so any Queued entry for this id becomes Running.
            for (var i = 0; i < _jobs.Items.Count; i++)
            {
                var item = _jobs.Items[i];
                if (string.Equals(item.Id, jobId, StringComparison.Ordinal) && item.State == JobState.Queued)
                {
                    item.State = JobState.Running;
                }
            }
            RefreshJobs();
            UndoLink.Visibility = Visibility.Collapsed;
            var clock = Stopwatch.StartNew();
            // `_busy` marks the window as occupied. `_jobByBytes` is cleared so item counts drive
            // the bar. `_progressTicks` restarts the count of processed progress notifications.
            // `_cancel` points at this ticket's cancellation source, and Finish clears it only if
            // it still points there.
            _busy = true;
            _jobByBytes = false;
            _progressTicks = 0;
            _cancel = ticket.Source;
            // passwordAtStart is chosen in this order: null for jobs not about the archive, then
            // the password captured when the job was first parked, then the password of a Convert
            // request, then the open archive's password. For example, a job parked while no
            // archive was open holds a captured null, and that null wins even if a password is
            // entered later.
            var work = FindWork(jobId);
            // 뒤처리(SettleJobPassword)에 쓸, 이 일이 시작할 때의 압축파일 암호.
            var passwordAtStart = !aboutArchive ? null : work != null && work.KnowsPasswordAtCall
                ? work.PasswordAtCall : work != null && work.Convert != null ? work.Convert.Password
                : _currentArchive.Length > 0 ? _archivePassword : null;
            StatusText.Text = what + "... (Esc 를 누르면 멈춥니다)";

            // The bar starts indeterminate with range 0..1 until the first progress step with a
            // positive total sets its real maximum.
            JobBar.Visibility = Visibility.Visible;
            JobBar.IsIndeterminate = true;
            JobBar.Minimum = 0;
            JobBar.Maximum = 1;
            JobBar.Value = 0;
            ShowJobProgress(what, 0, 0);

            var dispatcher = Dispatcher;
            // LaneRun ties this ticket to its Finish delegate and to the body's result. Storing it
            // in `_laneRun` lets YieldPreview find and finish this run from the UI thread.
            var run = new LaneRun { Ticket = ticket };
            _laneRun = run;
            // onStep is called from the worker thread, so every update is marshalled to the UI
            // thread with BeginInvoke and never touches controls directly.
            OpProgress onStep = (done, total, currentName) =>
                dispatcher.BeginInvoke(new Action(() =>
                {
                    if (run.Finished)
                    {
                        // 이미 끝난 일이 늦게 온 진행 알림으로 다시 불을 켜는 일을 막는다.
                        return;
                    }
                    // This counts every notification that reaches the UI thread, including those
                    // with no total.
                    _progressTicks++;
                    if (total > 0)
                    {
                        if (!_jobByBytes)
                        {
                            JobBar.IsIndeterminate = false;
                            JobBar.Maximum = total;
                            JobBar.Value = done;
                            ShowJobProgress(what, done, total);
                        }
                        // Example with `_jobByBytes` false and done=3, total=12: the bar gets
                        // Maximum 12 and Value 3, and the job reports 3*100/12 = 25 percent. With
                        // `_jobByBytes` true and `_jobPermille` at 430, the job reports 43 and the
                        // bar is left alone. Integer division rounds down.
                        _jobs.Report(jobId, _jobByBytes && _jobPermille >= 0 ? _jobPermille / 10 : (done * 100 / total), null);
                        StatusText.Text = what + "... " + done.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + "/" + total.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + "  " + currentName;
                        // The remaining-time text is appended only when UxText.Remaining returns
                        // something non-empty.
                        var remaining = UxText.Remaining(clock.Elapsed, done, total);
                        if (remaining.Length > 0)
                        {
                            StatusText.Text += "  · " + remaining;
                        }
                    }
                    else
                    {
                        // With a total of zero or less, only a running count with its current name
                        // is shown. The bar is untouched and no percentage is reported.
                        StatusText.Text = what + "... " + done.ToString(global::System.Globalization.CultureInfo.InvariantCulture) + "개  " + currentName;
                    }
                    RefreshJobs();
                }));

            var token = ticket.Token;
            // Finish runs on the UI thread and can be reached twice: once through the worker's
            // queued BeginInvoke and once directly from YieldPreview. The Finished flag makes
            // every later call a no-op.
            run.Finish = delegate (bool runNext)
            {
                if (run.Finished)
                {
                    return;
                }
                run.Finished = true;
                if (ReferenceEquals(_laneRun, run))
                {
                    _laneRun = null;
                }
                // BodyEnded runs in the worker's finally only after Said and Crashed are set. So
                // when YieldPreview sees the body end and calls Finish, both values are already in
                // place.
                var said = run.Said;
                var crashed = run.Crashed;
                JobBar.Visibility = Visibility.Collapsed;
                JobBar.IsIndeterminate = false;
                ClearJobProgress();
                // `_busy` is cleared only when Leave reports true. `_cancel` is cleared only if it
                // still belongs to this ticket, so a newer run's source is not wiped.
                if (_lane.Leave(ticket))
                {
                    _busy = false;
                    if (ReferenceEquals(_cancel, ticket.Source))
                    {
                        _cancel = null;
                    }
                }
                // The crash count and last crash message feed the self-test reports. Cancellations
                // never count, because Crashed excludes OperationCanceledException.
                if (crashed)
                {
                    _crashCount++;
                    _lastCrashSaid = said;
                }
                // afterOnUi may rewrite the message, and a null result keeps the original. An
                // exception from it becomes the error line instead of escaping the dispatcher
                // callback.
                if (afterOnUi != null)
                {
                    try
                    {
                        said = afterOnUi(said) ?? said;
                    }
                    catch (Exception failure)
                    {
                        said = JobLane.CrashedSafely(failure, DradeRa.Ui.Labels.ErrorLine);
                    }
                }
                // The crashed flag, and whether the final message reads as a failure tone, go to
                // JobLane.EndedWell to decide how the job is marked complete.
                _jobs.Complete(jobId, JobLane.EndedWell(crashed, StatusTones.Of(said) == StatusTone.Fail), said);
                // Removes the first parked entry for this id, so a job that finished no longer
                // sits in `_work`.
                for (var i = 0; i < _work.Count; i++)
                {
                    if (string.Equals(_work[i].JobId, jobId, StringComparison.Ordinal))
                    {
                        _work.RemoveAt(i);
                        break;
                    }
                }
                // The password is settled against the value captured when the job started, not the
                // one current now.
                said = SettleJobPassword(said, passwordAtStart);
                StatusText.Text = said;
                RefreshJobs();
                // When a close was deferred, it is completed here and no next job is started.
                if (_closeWhenIdle)
                {
                    FinishDeferredClose();
                    return;
                }
                // runNext is false only when YieldPreview finishes a preview on behalf of a real
                // job. That job is about to take the lane itself.
                if (runNext)
                {
                    RunNext();
                }
            };

            // The body runs on the thread pool. BodyStarted and BodyEnded bracket it so the lane
            // can tell when a body is actually running.
            Task.Run(delegate
            {
                _lane.BodyStarted();
                try
                {
                    // A null result becomes an empty string, so the status line always gets text.
                    run.Said = body(onStep, token) ?? string.Empty;
                }
                catch (Exception failure)
                {
                    // A cancellation still produces a message but is not flagged as a crash.
                    run.Crashed = !(failure is OperationCanceledException);
                    run.Said = JobLane.CrashedSafely(failure, DradeRa.Ui.Labels.ErrorLine);
                }
                finally
                {
                    _lane.BodyEnded(ticket);
                    // Finish(true) is queued back to the UI thread whatever the outcome, so the
                    // next parked job can start after this one.
                    dispatcher.BeginInvoke(new Action(() => run.Finish(true)));
                }
            });
            // True means the job now holds the lane.
            return true;
        }

        /// <summary>살아 있는 미리 보기를 길에서 비키게 하고, 본문이 한도 안에 돌아오면 그 끝맺음을 여기서 마친다.
        /// 진짜 일이 길을 쓸 수 있으면 true 를 돌려준다.
        /// </summary>
        private bool YieldPreview(bool runNextAfter)
        {
            // A null ticket means there is no preview to push aside, so the lane is treated as
            // open for real work.
            var ticket = _lane.Preempt();
            if (ticket == null)
            {
                return true;
            }
            // `_laneRun` is read before the wait. The wait blocks the UI thread for up to
            // YieldWaitMs, and the worker's queued Finish cannot run during it.
            var run = _laneRun;
            var begun = Environment.TickCount64;
            var bodyEnded = ticket.WaitBodyEnd(JobLane.YieldWaitMs);
            // These counters and the last wait time in milliseconds are reported by
            // SelfTestPreviewYield and SelfTestYieldLog.
            _yieldCount++;
            _yieldLastMs = Environment.TickCount64 - begun;
            // The run must still hold the preempted ticket and have Finish set. On a timeout or
            // any mismatch the late counter grows and false is returned, leaving the preview's own
            // queued Finish to clean up later.
            if (!bodyEnded || run == null || !ReferenceEquals(run.Ticket, ticket) || run.Finish == null)
            {
                // 본문이 한도 안에 못 돌아왔다.
                _yieldLate++;
                return false;
            }
            // Finishing inline frees the lane now. The later queued Finish sees Finished and
            // returns. The method returns false if the lane still reports a yielding holder.
            run.Finish(runNextAfter);
            return !_lane.CurrentYields;
        }

        /// <summary>done 이 참이 되거나 millis 가 지날 때까지 화면 메시지를 돌린다.</summary>
        private void PumpUntil(Func<bool> done, int millis)
        {
            // Example: millis 5000 at tick 1000 gives a deadline of 6000. The condition is checked
            // before each pump. The method returns on success or deadline without saying which
            // happened.
            var until = Environment.TickCount64 + millis;
            while (!done() && Environment.TickCount64 < until)
            {
                // Each pass pushes a nested frame that ends once Background-priority work runs.
                // Anything queued at higher priority, such as Finish callbacks, is processed
                // first. A 5 ms sleep follows each pass.
                var frame = new DispatcherFrame();
                Dispatcher.BeginInvoke((Action)(() => frame.Continue = false), DispatcherPriority.Background);
                Dispatcher.PushFrame(frame);
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Korean yes/no words used in the self-test reports.
        /// </summary>
        private static string YesNo(bool value)
        {
            return value ? "예" : "아니오";
        }

        /// <summary>
        /// Starts a 30-second probe on the archive and waits until it runs. It then adds a second
        /// job (null or empty value), a second and a third job ("three"), or runs the named action.
        /// After pumping 300 ms it snapshots the job list, whether the second job started, and how
        /// many entries were refused, then cancels and waits for the lane to empty.
        /// </summary>
        internal string SelfTestLaneTwo(string value)
        {
            var first = new SlowProbe();
            var firstId = AddJob("자기검사: 느린 일", JobResource.Archive);
            StartOne(firstId, "느린 일 하는 중", first.Body(30000));
            PumpUntil(() => first.Started, 5000);
            SlowProbe second = null;
            SlowProbe third = null;
            var refusedBefore = _lane.Refused;
            var three = string.Equals(value, "three", StringComparison.Ordinal);
            // The non-short-circuit `|` still yields true for null, empty or "three". Any other
            // value is treated as an action id.
            if (string.IsNullOrEmpty(value) | three)
            {
                second = new SlowProbe();
                var secondId = AddJob("자기검사: 둘째 일", JobResource.None);
                StartOne(secondId, "둘째 일 하는 중", second.Body(150));
                if (three)
                {
                    third = new SlowProbe();
                    var thirdId = AddJob("자기검사: 셋째 일", JobResource.Archive);
                    StartOne(thirdId, "셋째 일 하는 중", third.Body(150));
                }
            }
            else
            {
                RunAction(new SuggestedAction { Id = value, Label = value, Available = true });
            }
            PumpUntil(() => false, 300);
            var jobsDuring = SelfTestJobs();
            var secondStartedDuring = second != null && second.Started;
            // The difference in Refused counts the refusals since this test began.
            var queued = _lane.Refused - refusedBefore;
            RunCommand("app.cancel");
            PumpUntil(() => first.Ended, 5000);
            var firstSawCancel = first.SawCancel;
            PumpUntilNotBusy(120000);
            string secondSaid;
            if (second == null)
            {
                secondSaid = StatusText.Text ?? string.Empty;
            }
            else
            {
                // The second job counts as run after the first only if it ended, started no
                // earlier than the first ended, and had not started during the 300 ms window.
                secondSaid = second.Ended
                    ? (second.StartedAt >= first.EndedAt && !secondStartedDuring ? "앞 일이 끝난 뒤에 돌았음" : "앞 일과 겹쳐 돌았음")
                    : "안 돌았음";
            }
            return "겹침 최대 " + _lane.PeakBodies.ToString(CultureInfo.InvariantCulture)
                + " · 줄에 세운 일 " + queued.ToString(CultureInfo.InvariantCulture)
                + " · 도는 동안 [" + jobsDuring + "]"
                + " · Esc 가 먼저 돌던 일에 닿음: " + YesNo(firstSawCancel)
                + " · 둘째 일: " + secondSaid
                + (third == null
                    ? string.Empty
                    : " · 셋째 일: " + (third.Ended ? (second != null && third.StartedAt >= second.EndedAt ? "둘째가 끝난 뒤에 돌았음" : "겹쳐 돌았음") : "안 돌았음")
                        + " · 끝난 뒤 일감 줄 [" + SelfTestJobs() + "]")
                + " · 끝난 뒤 바쁨: " + YesNo(IsLaneTaken());
        }

        internal string SelfTestJobThrows(string value)
        {
            // "io" throws an IOException, "cancel" throws OperationCanceledException, and any
            // other value throws InvalidOperationException. A probe job parked behind it shows
            // whether the lane recovers.
            var kind = value ?? string.Empty;
            var throwingId = AddJob("자기검사: 터지는 일", JobResource.Archive);
            var said = string.Empty;
            StartOne(throwingId, "터지는 일 하는 중", new Func<OpProgress, CancellationToken, string>((step, token) =>
            {
                if (kind == "io")
                {
                    throw new IOException("The process cannot access the file 'C:\\x\\a.pdf' because it is being used by another process.");
                }
                if (kind == "cancel")
                {
                    throw new OperationCanceledException();
                }
                throw new InvalidOperationException("Sequence contains no elements");
            }));
            var after = new SlowProbe();
            var afterId = AddJob("자기검사: 뒤에 선 일", JobResource.Archive);
            StartOne(afterId, "뒤 일 하는 중", after.Body(60));
            // Waits until the follow-up job starts or the lane is no longer taken, for at most 10
            // s.
            PumpUntil(() => after.Started || !IsLaneTaken(), 10000);
            // A cancellation does not update `_lastCrashSaid`, so the fixed stopped text stands in
            // for it in that case.
            said = kind == "cancel" ? "멈췄습니다" : _lastCrashSaid;
            PumpUntilNotBusy(60000);
            return "터진 일의 말 [" + said + "]"
                + " · 그 말의 점: " + (StatusTones.Of(said) == StatusTone.Fail ? "안됨" : StatusTones.Of(said) == StatusTone.Ok ? "됨" : "없음")
                + " · 그물이 잡은 수 " + _crashCount.ToString(CultureInfo.InvariantCulture)
                + " · 끝난 뒤 바쁨: " + YesNo(IsLaneTaken())
                + " · 뒤에 선 일: " + (after.Ended ? "돌았음" : "안 돌았음")
                + " · 일감 줄 [" + SelfTestJobs() + "]";
        }

        /// <summary>
        /// "test" runs the archive test action and records its scratch folder from the parked work;
        /// other values run a 30-second probe. "queued" also parks a second probe. The test then
        /// requests a close and records whether cleanup ran at once, whether the close was
        /// deferred, and whether the running work was stopped.
        /// </summary>
        internal string SelfTestCloseBusy(string value)
        {
            var askedBefore = _confirmAsked;
            var running = new SlowProbe();
            var scratch = string.Empty;
            var duringTest = string.Equals(value, "test", StringComparison.Ordinal);
            if (duringTest)
            {
                RunAction(new SuggestedAction { Id = "archive.test", Label = "archive.test", Available = true });
                for (var i = 0; i < _work.Count; i++)
                {
                    if (_work[i].Test != null)
                    {
                        scratch = _work[i].Test.Scratch;
                    }
                }
                // The UI thread sleeps 40 ms without pumping, so no dispatcher callbacks run in
                // that window.
                Thread.Sleep(40);
            }
            else
            {
                var runningId = AddJob("자기검사: 닫을 때 돌던 일", JobResource.Archive);
                StartOne(runningId, "느린 일 하는 중", running.Body(30000));
                PumpUntil(() => running.Started, 5000);
            }
            var workRunning = duringTest ? IsWorkStillRunning() : IsLaneTaken();
            SlowProbe waiting = null;
            if (string.Equals(value, "queued", StringComparison.Ordinal))
            {
                waiting = new SlowProbe();
                var waitingId = AddJob("자기검사: 기다리던 일", JobResource.Archive);
                StartOne(waitingId, "기다리던 일 하는 중", waiting.Body(60));
            }
            RequestClose();
            var closedAtOnce = _closeCleanupRan;
            var waitedForWork = _closeWhenIdle;
            var sayingThen = StatusText.Text ?? string.Empty;
            // Waits up to 25 s for cleanup to run or for the deferred close to be dropped.
            PumpUntil(() => _closeCleanupRan || !_closeWhenIdle, 25000);
            // In test mode, stopping is judged by the status text containing "멈". Otherwise it
            // comes from the probe seeing cancellation.
            var stopped = duringTest
                ? (StatusText.Text ?? string.Empty).Contains("멈", StringComparison.Ordinal)
                : running.SawCancel;
            var closed = _closeCleanupRan;
            // If the window never closed, the lane is cancelled and drained so the test leaves no
            // job running.
            if (!closed)
            {
                _lane.Cancel();
                PumpUntilNotBusy(60000);
            }
            var asked = _confirmAsked - askedBefore;
            return "여쭌 횟수 " + asked.ToString(CultureInfo.InvariantCulture)
                + " · 물음 [" + (asked > 0 ? _lastConfirmQuestion.Replace("\n", " / ") : "없음") + "]"
                + " · 곧바로 닫힘: " + YesNo(closedAtOnce)
                + " · 물러나기를 기다림: " + YesNo(waitedForWork) + (waitedForWork ? " [" + sayingThen + "]" : string.Empty)
                + " · 닫기가 도는 일을 멈춤: " + YesNo(stopped)
                + " · 기다리던 일: " + (waiting == null ? "없음" : waiting.Started ? "돌았음" : "안 돌았음")
                + " · 끝내 닫힘: " + YesNo(closed)
                + " · 새 판 설치: " + (ClosePlan.MayInstallOnClose(_stoppedWorkToClose) ? "평소대로" : "다음으로 미룸")
                + (duringTest
                    ? " · 닫을 때 검사가 도는 중: " + YesNo(workRunning)
                        + " · 검사 임시 폴더: " + (scratch.Length == 0 ? "모름" : Directory.Exists(scratch) ? "남음" : "없음")
                        + " · 끝난 말 [" + (StatusText.Text ?? string.Empty) + "]"
                    : string.Empty);
        }

        /// <summary>
        /// The body sleeps 60 ms, then queues a close request to the UI thread before returning.
        /// That request is queued ahead of the worker's own Finish callback at the same priority,
        /// so it runs first, while the lane is still held. laneTakenThen records this.
        /// </summary>
        internal string SelfTestCloseAfterBody(string value)
        {
            var askedBefore = _confirmAsked;
            var closeRan = false;
            var laneTakenThen = false;
            var closedThen = false;
            var installThen = false;
            var jobId = AddJob("자기검사: 끝나면 닫는 일", JobResource.Output);
            StartOne(jobId, "끝나면 닫는 일 하는 중", new Func<OpProgress, CancellationToken, string>((step, token) =>
            {
                Thread.Sleep(60);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    laneTakenThen = IsLaneTaken();
                    RequestClose();
                    closedThen = _closeCleanupRan;
                    // Reads whether ClosePlan allows installing on close, given work stopped for
                    // this close or still running.
                    installThen = ClosePlan.MayInstallOnClose(_stoppedWorkToClose || IsWorkStillRunning());
                    closeRan = true;
                }));
                return "자기검사의 끝나면 닫는 일을 마쳤습니다";
            }));
            PumpUntil(() => closeRan, 10000);
            PumpUntilNotBusy(60000);
            var asked = _confirmAsked - askedBefore;
            return "닫기가 마무리보다 먼저 옴: " + YesNo(laneTakenThen)
                + " · 여쭌 횟수 " + asked.ToString(CultureInfo.InvariantCulture)
                + " · 곧바로 닫힘: " + YesNo(closedThen)
                + " · 새 판 설치: " + (installThen ? "평소대로" : "다음으로 미룸")
                + " · 끝난 뒤 바쁨: " + YesNo(IsLaneTaken());
        }

        internal string SelfTestPreviewYield(string value)
        {
            // value has the form "row;action", for example "2;close". Split always yields at least
            // one part, so parts[0] exists. A missing or empty action defaults to archive.test.
            var parts = (value ?? string.Empty).Split(';', StringSplitOptions.None);
            int row;
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out row) || row < 0 || row >= _rows.Count)
            {
                return "그런 줄이 없습니다: " + parts[0];
            }
            var action = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : "archive.test";
            EntryList.SelectedIndex = row;
            // Shows the preview for the chosen row at once, so it should be on the lane as
            // yielding when the action is pressed.
            ShowPreviewNow();
            var previewOnLane = _lane.CurrentYields;
            var jobsThen = SelfTestJobs();
            var yieldsBefore = _yieldCount;
            var lateBefore = _yieldLate;
            var askedBefore = _confirmAsked;
            var begun = Environment.TickCount64;
            var closedAtOnce = false;
            var closing = string.Equals(action, "close", StringComparison.Ordinal);
            if (closing)
            {
                RequestClose();
                closedAtOnce = _closeCleanupRan;
            }
            else
            {
                RunAction(new SuggestedAction { Id = action, Label = action, Available = true });
            }
            // Everything below is read right after the press, without pumping, to show what the
            // press itself did to the lane.
            var pressMs = Environment.TickCount64 - begun;
            var realOnLane = _lane.Busy && !_lane.CurrentYields;
            var previewStill = _lane.CurrentYields;
            var previewSaid = _previewLastSaid;
            PumpUntilNotBusy(120000);
            return "누를 때 미리 보기가 길에 있음: " + YesNo(previewOnLane)
                + " · 그때 일감 줄 [" + jobsThen + "]"
                + " · 비켜 준 횟수 " + (_yieldCount - yieldsBefore).ToString(CultureInfo.InvariantCulture)
                + " · 한도 안에 못 비킨 횟수 " + (_yieldLate - lateBefore).ToString(CultureInfo.InvariantCulture)
                + " · 비키기를 기다린 시간 " + _yieldLastMs.ToString(CultureInfo.InvariantCulture) + "ms(한도 " + JobLane.YieldWaitMs.ToString(CultureInfo.InvariantCulture) + "ms)"
                + " · 누르는 데 걸린 시간 " + pressMs.ToString(CultureInfo.InvariantCulture) + "ms"
                + " · 누른 직후 진짜 일이 길에 있음: " + YesNo(realOnLane)
                + " · 누른 직후 미리 보기가 아직 길에 있음: " + YesNo(previewStill)
                + " · 미리 보기의 끝난 말 [" + previewSaid + "]"
                + (closing
                    ? " · 여쭌 횟수 " + (_confirmAsked - askedBefore).ToString(CultureInfo.InvariantCulture) + " · 곧바로 닫힘: " + YesNo(closedAtOnce)
                    : string.Empty)
                + " · 겹침 최대 " + _lane.PeakBodies.ToString(CultureInfo.InvariantCulture)
                + " · 끝난 말 [" + (StatusText.Text ?? string.Empty) + "]";
        }

        internal string SelfTestTestCancel(string value)
        {
            // An open archive is needed, because the test action reads it.
            if (_currentArchive.Length == 0)
            {
                return "압축파일이 없습니다";
            }
            _lastTest = null;
            RunAction(new SuggestedAction { Id = "archive.test", Label = "archive.test", Available = true });
            var started = IsLaneTaken();
            int waitMs;
            // A non-numeric or non-positive value falls back to 40 ms.
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out waitMs) || waitMs <= 0)
            {
                waitMs = 40;
            }
            // The sleep does not pump the dispatcher, so `_progressTicks` holds only the
            // notifications processed before it.
            Thread.Sleep(waitMs);
            var ticks = _progressTicks;
            var bodyRunning = IsWorkStillRunning();
            var sayingThen = StatusText.Text ?? string.Empty;
            RunCommand("app.cancel");
            PumpUntilNotBusy(120000);
            var outcome = _lastTest;
            return "검사가 시작됨: " + YesNo(started)
                + " · Esc 전 진행 알림 " + ticks.ToString(CultureInfo.InvariantCulture) + "회"
                + " · Esc 를 누를 때 몸통이 도는 중: " + YesNo(bodyRunning)
                + " · 그때 상태줄 [" + sayingThen + "]"
                + " · 끝난 말 [" + (StatusText.Text ?? string.Empty) + "]"
                + " · 판정 " + (outcome == null ? "없음" : outcome.Verdict.ToString());
        }

        internal string SelfTestForeignWrongPassword(string value)
        {
            // Only "archive" marks the job as about the archive. Any other value leaves
            // passwordAtStart null in StartOneCore.
            var aboutArchive = string.Equals(value, "archive", StringComparison.Ordinal);
            var hadPassword = !string.IsNullOrEmpty(_archivePassword);
            var jobId = AddJob("자기검사: 암호 말이 든 일", JobResource.None);
            // StartOneCore is called directly with a body that just returns a wrong-password
            // message. This shows whether SettleJobPassword keeps or drops the stored archive
            // password.
            StartOneCore(jobId, "암호 말이 든 일 하는 중",
                (step, token) => "PDF 의 암호를 풀지 못했습니다: 암호가 맞지 않습니다",
                yields: false, afterOnUi: null, aboutArchive: aboutArchive);
            PumpUntilNotBusy(60000);
            return "일의 종류: " + (aboutArchive ? "연 압축파일을 읽는 일" : "압축파일과 무관한 일")
                + " · 그 전에 압축파일 암호 받아 둠: " + YesNo(hadPassword)
                + " · 끝난 뒤 받아 둠: " + YesNo(!string.IsNullOrEmpty(_archivePassword))
                + " · 끝난 말 [" + (StatusText.Text ?? string.Empty) + "]";
        }

        internal string SelfTestQueuedSay(string value)
        {
            var first = new SlowProbe();
            var firstId = AddJob("자기검사: 느린 일", JobResource.Archive);
            StartOne(firstId, "느린 일 하는 중", first.Body(30000));
            PumpUntil(() => first.Started, 5000);
            var secondId = AddJob("자기검사: 안 되는 둘째 일", JobResource.Archive);
            // The second job is refused while the first runs, so StatusText now holds the queued
            // line. Its tone shows whether the job's failing text leaked into it.
            StartOne(secondId, "둘째 일 하는 중",
                new Func<OpProgress, CancellationToken, string>((step, token) => "풀지 못했습니다: 자기검사가 지어낸 까닭"));
            var queuedSaid = StatusText.Text ?? string.Empty;
            var tone = StatusTones.Of(queuedSaid);
            RunCommand("app.cancel");
            PumpUntilNotBusy(60000);
            var firstState = "없음";
            var secondState = "없음";
            // The job list is scanned for both ids without breaking; the last matching entry
            // decides each state.
            for (var i = 0; i < _jobs.Items.Count; i++)
            {
                if (string.Equals(_jobs.Items[i].Id, firstId, StringComparison.Ordinal))
                {
                    firstState = _jobs.Items[i].State.ToString();
                }
                if (string.Equals(_jobs.Items[i].Id, secondId, StringComparison.Ordinal))
                {
                    secondState = _jobs.Items[i].State.ToString();
                }
            }
            return "줄에 설 때의 말 [" + queuedSaid + "]"
                + " · 그 말의 점: " + (tone == StatusTone.Fail ? "안됨" : tone == StatusTone.Ok ? "됨" : "없음")
                + " · 멈춘 첫 일의 적힘: " + firstState
                + " · 안 된 둘째 일의 적힘: " + secondState
                + " · 끝난 말 [" + (StatusText.Text ?? string.Empty) + "]";
        }

        internal string SelfTestCloseTwice(string value)
        {
            var previousConfirm = _confirmOverride;
            // The first confirmation answers true and the second false.
            var answers = new Queue<bool>(new[] { true, false });
            var asked = 0;
            _confirmOverride = question =>
            {
                asked++;
                // `&&` short-circuits, so an empty queue answers false instead of throwing on
                // Dequeue.
                return answers.Count > 0 && answers.Dequeue();
            };
            var raised = 0;
            // Counts how often the Closing event fires during the test.
            CancelEventHandler onClosing = (sender, e) => raised++;
            Closing += onClosing;
            try
            {
                var running = new SlowProbe();
                var runningId = AddJob("자기검사: 닫을 때 돌던 일", JobResource.Archive);
                StartOne(runningId, "느린 일 하는 중", running.Body(30000));
                PumpUntil(() => running.Started, 5000);
                // The close is asked while a 30-second probe runs. A job is then parked straight
                // into `_work` and RunNext is called, to see whether work queued during the close
                // still runs.
                RequestClose();
                var waitedForWork = _closeWhenIdle;
                var late = new SlowProbe();
                var lateWork = new PendingWork();
                lateWork.JobId = AddJob("자기검사: 닫는 사이 선 일", JobResource.Archive);
                lateWork.Body = late.Body(60);
                lateWork.What = "닫는 사이 선 일 하는 중";
                _work.Add(lateWork);
                RunNext();
                PumpUntil(() => !_closeWhenIdle, 25000);
                PumpUntil(() => late.Ended || _closeCleanupRan, 5000);
                PumpUntilNotBusy(60000);
                return "여쭌 횟수 " + asked.ToString(CultureInfo.InvariantCulture)
                    + " · 물러나기를 기다림: " + YesNo(waitedForWork)
                    + " · 닫기 물음을 다른 처리기에 넘긴 횟수 " + raised.ToString(CultureInfo.InvariantCulture)
                    + " · 닫는 사이 선 일: " + (late.Ended ? "돌았음" : "안 돌았음")
                    + " · 끝내 닫힘: " + YesNo(_closeCleanupRan)
                    + " · 일감 줄 [" + SelfTestJobs() + "]";
            }
            finally
            {
                // The handler and confirmation override are restored even if the test throws.
                Closing -= onClosing;
                _confirmOverride = previousConfirm;
            }
        }

        internal string SelfTestYieldLog()
        {
            // Raw counters from the lane and the yield bookkeeping, with no waiting.
            return "비켜 주는 일로 들어선 수 " + _lane.Yielding.ToString(CultureInfo.InvariantCulture)
                + " · 비켜 준 횟수 " + _yieldCount.ToString(CultureInfo.InvariantCulture)
                + " · 한도 안에 못 비킨 횟수 " + _yieldLate.ToString(CultureInfo.InvariantCulture)
                + " · 마지막에 기다린 시간 " + _yieldLastMs.ToString(CultureInfo.InvariantCulture) + "ms";
        }

        internal string SelfTestLaneLog()
        {
            // Lane counters plus the crash count kept by Finish.
            return "들어선 일 " + _lane.Entered.ToString(CultureInfo.InvariantCulture)
                + " · 줄에 세운 일 " + _lane.Refused.ToString(CultureInfo.InvariantCulture)
                + " · 겹침 최대 " + _lane.PeakBodies.ToString(CultureInfo.InvariantCulture)
                + " · 그물이 잡은 수 " + _crashCount.ToString(CultureInfo.InvariantCulture);
        }

        public string SelfTestJobs()
        {
            // A hidden job panel gives a fixed message instead of its rows.
            if (JobPanel.Visibility != Visibility.Visible)
            {
                return "일감 없음 (줄이 숨어 있습니다)";
            }
            var sb = new StringBuilder();
            sb.Append(JobHead.Text);
            // Each row reads "[state title percent]". The percent is left out when its text is
            // empty.
            for (var i = 0; i < _jobRows.Count; i++)
            {
                sb.Append("  [");
                sb.Append(_jobRows[i].StateText);
                sb.Append(' ');
                sb.Append(_jobRows[i].Title);
                if (_jobRows[i].PercentText.Length > 0)
                {
                    sb.Append(' ');
                    sb.Append(_jobRows[i].PercentText);
                }
                sb.Append(']');
            }
            return sb.ToString();
        }

        /// <summary>창 이름 표시줄과 작업 표시줄 단추에 진행률을 보이고, 보인 것을 적어 둔다.</summary>
        private void ShowJobProgress(string what, int done, int total)
        {
            // The base title is captured only once, while `_baseTitle` is still empty, so later
            // titles are built from the plain title rather than from an earlier progress title.
            if (_baseTitle.Length == 0)
            {
                _baseTitle = Title;
            }
            _jobWhat = what;
            Title = JobTitle.For(_baseTitle, what, done, total);
            // The taskbar info object is created on first use.
            if (TaskbarItemInfo == null)
            {
                TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();
            }
            var fraction = JobTitle.Fraction(done, total);
            // A negative fraction marks progress as indeterminate. Otherwise the taskbar shows the
            // fraction as its value.
            if (fraction < 0)
            {
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;
            }
            else
            {
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                TaskbarItemInfo.ProgressValue = fraction;
            }
            _jobTitleSeen = Title;
            // Records what was shown, for example "Normal 43" for a fraction of 0.427. In the
            // indeterminate case only the state name is recorded.
            _jobBarSeen = TaskbarItemInfo.ProgressState + (fraction < 0 ? string.Empty : " " + ((int)Math.Round(fraction * 100)).ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

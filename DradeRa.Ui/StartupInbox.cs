using System;
using System.Collections.Generic;

namespace DradeRa.Ui
{
    /// <summary>
    /// Collects one Explorer selection for one action before it is acted on. The inbox
    /// decides by WHEN files arrive: every copy of one invocation lands within a moment, and
    /// the first gap long enough to outlast that moment is the end of the selection. A
    /// different action or format closes the open selection at once.
    ///
    /// The clock is a number passed in, and there are no threads here: the caller owns
    /// the timer, which is what makes this testable without a window or a real delay.
    /// </summary>
    public sealed class StartupInbox
    {
        private readonly int _quiet;
        private StartupPlan _open;
        private HashSet<string> _seen;
        private long _lastSeen;
        private readonly object _gate = new object();
        private readonly List<StartupPlan> _ready = new List<StartupPlan>();

        /// <param name="quietMilliseconds">
        /// How long after the last file arrives before the selection is taken to be
        /// complete. Must clear the gap between copies of one invocation with room to spare,
        /// since a guess short of that splits one action in two.
        /// </param>
        public StartupInbox(int quietMilliseconds)
        {
            // A non-positive quiet time falls back to 400 ms.
            _quiet = quietMilliseconds <= 0 ? 400 : quietMilliseconds;
        }

        public int QuietMilliseconds { get { return _quiet; } }

        /// <summary>
        /// The still-open selection counts as one waiting plan.
        /// </summary>
        public int Waiting { get { lock (_gate) return _ready.Count + (_open != null ? 1 : 0); } }

        public void Add(StartupPlan plan, long nowMilliseconds)
        {
            // An empty plan is ignored and does not restart the quiet window.
            if (plan == null || plan.Paths.Count == 0) return;
            lock (_gate)
            {
                // A different action or format closes the open selection at once, without waiting
                // for the quiet time.
                if (_open != null && !SameVerb(_open, plan))
                {
                    _ready.Add(_open);
                    _open = null;
                    _seen = null;
                }
                if (_open == null)
                {
                    // Only the action and format are copied. Paths are added below so duplicates
                    // can be filtered.
                    _open = new StartupPlan { Action = plan.Action, Format = plan.Format ?? string.Empty };
                    _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                for (int i = 0; i < plan.Paths.Count; i++)
                {
                    string p = plan.Paths[i];
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    // Duplicate paths are matched ignoring case across the whole open selection.
                    if (_seen.Add(p)) _open.Paths.Add(p);
                }
                // Every accepted call restarts the quiet window, even one that added only
                // duplicates or blanks.
                _lastSeen = nowMilliseconds;
            }
        }

        /// <summary>
        /// Returns selections whose files have all stopped arriving, oldest first. A selection
        /// is held until the quiet stretch has elapsed, so a file arriving late still joins
        /// the same selection and the batch message ("압축파일 3개 모두") covers all of it.
        /// </summary>
        public List<StartupPlan> TakeReady(long nowMilliseconds)
        {
            List<StartupPlan> taken = new List<StartupPlan>();
            lock (_gate)
            {
                // With a quiet time of 400 and a last arrival at 1000, TakeReady(1400) closes the
                // selection.
                if (_open != null && nowMilliseconds - _lastSeen >= _quiet)
                {
                    _ready.Add(_open);
                    _open = null;
                    _seen = null;
                }
                for (int i = 0; i < _ready.Count; i++)
                {
                    // A selection that received only blank paths is dropped here rather than
                    // returned empty.
                    if (_ready[i].Paths.Count > 0) taken.Add(_ready[i]);
                }
                _ready.Clear();
            }
            return taken;
        }

        private static bool SameVerb(StartupPlan a, StartupPlan b)
        {
            // Format is compared ignoring case, and null counts as empty.
            return a.Action == b.Action && string.Equals(a.Format ?? string.Empty, b.Format ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

    }
}

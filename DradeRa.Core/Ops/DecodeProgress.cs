using System;

namespace DradeRa.Core.Ops
{
    /// <summary>
    /// Lets the thread that reads an archive entry report the bytes it has decoded to a
    /// listener registered on that same thread.
    /// </summary>
    public static class DecodeProgress
    {
        /// <summary>
        /// Each thread sees only its own listener, so Report on a thread that never called Listen
        /// does nothing.
        /// </summary>
        [ThreadStatic]
        private static Action<long> _listener;

        public const int Step = 1048576;

        /// <summary>Start listening on this thread.</summary>
        public static void Listen(Action<long> listener)
        {
            _listener = listener;
        }

        public static void Stop()
        {
            _listener = null;
        }

        /// <summary>Called from the reading thread; a no-op when nobody is listening here.</summary>
        public static void Report(long bytes)
        {
            Action<long> listener = _listener;
            // Zero or negative counts are dropped before the listener sees them.
            if (listener == null || bytes <= 0) return;
            try
            {
                listener(bytes);
            }
            catch
            {
                // A broken bar must not break the read it is watching.
            }
        }
    }

    /// <summary>
    /// One entry's share of decode progress: the bytes reported while it was being read are
    /// added to the meter at once, and when the entry ends the rest of its size is added too.
    /// </summary>
    public sealed class DecodeCredit
    {
        private readonly ByteMeter _meter;
        private long _credit;

        public DecodeCredit(ByteMeter meter)
        {
            _meter = meter;
        }

        public long Unclaimed { get { return _credit; } }

        public void Begin()
        {
            if (_meter == null) return;
            // This replaces any listener already set on this thread, and End must run on the same
            // thread to clear it.
            DecodeProgress.Listen(delegate(long bytes)
            {
                _credit += bytes;
                _meter.Add(bytes);
            });
        }

        /// <param name="entrySize">The entry's size, of which the part not yet reported is added.</param>
        public void End(long entrySize)
        {
            DecodeProgress.Stop();
            // The listener is stopped even when nothing is added, and the credit is then kept as
            // it is.
            if (_meter == null || entrySize <= 0) return;
            // Entry of 10 bytes after 4 reported: 6 more is added. After 12 reported, 0 is added
            // and 2 stay in Unclaimed for the next entry.
            long claimed = Math.Min(_credit, entrySize);
            _credit -= claimed;
            _meter.Add(entrySize - claimed);
        }
    }
}

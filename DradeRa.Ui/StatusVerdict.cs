namespace DradeRa.Ui
{
    /// <summary>
    /// The bottom strip's TONE and its follow-on, decided by one rule instead of at every
    /// choke point.
    /// </summary>
    public sealed class StatusVerdict
    {
        /// <summary>
        /// Only this assembly can build a verdict, and it cannot change once built.
        /// </summary>
        internal StatusVerdict(StatusTone tone, bool caveat, string why,
            string judged)
        {
            Tone = tone;
            Caveat = caveat;
            Why = why;
            Judged = judged;
        }

        public StatusTone Tone { get; }

        /// <summary>True when the run finished but the trouble it shipped out with still holds.</summary>
        public bool Caveat { get; }
        public string Why { get; }
        public string Judged { get; }
    }
}

namespace SpeakWise.Services
{
    /// <summary>
    /// One row of the history table
    /// </summary>
    public class HistoryRecord
    {
        public long Id { get; set; }

        public string OriginalText { get; set; } = string.Empty;

        public string PolishedText { get; set; } = string.Empty;

        public string Mode { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; }

        public string TargetApp { get; set; } = string.Empty;

        public double AudioDuration { get; set; }

        public bool UsedCloud { get; set; }

        public string AudioPath { get; set; } = string.Empty;

        /// <summary>
        /// Milliseconds from the end of recording to the text being output.
        /// </summary>
        public int ProcessingTime { get; set; }
    }
}

namespace SpeakWise.Services
{
    /// <summary>
    /// 噪声门判定结果
    /// </summary>
    public class VoiceGateResult
    {
        public bool IsAllowed { get; set; }

        /// <summary>
        /// The session was let through by holding Shift, without a voiceprint check.
        /// </summary>
        public bool IsBypass { get; set; }

        public float Score { get; set; }

        public string? RejectReason { get; set; }
    }
}

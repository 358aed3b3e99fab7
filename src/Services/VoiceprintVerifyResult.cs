/*
 * Settable holder for one verification outcome: owner flag, score, threshold and elapsed
 * milliseconds.
 */
namespace SpeakWise.Services
{
    /// <summary>
    /// 声纹验证结果
    /// </summary>
    public class VoiceprintVerifyResult
    {
        public bool IsOwner { get; set; }

        public float Score { get; set; }

        public float Threshold { get; set; }

        public long ElapsedMs { get; set; }
    }
}

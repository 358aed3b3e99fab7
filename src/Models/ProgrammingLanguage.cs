namespace SpeakWise.Models
{
    /// <summary>
    /// 编程语言描述（ProgrammingLanguages 目录中的一项）
    /// </summary>
    public class ProgrammingLanguage
    {
        public string Id { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public string ShortName { get; set; } = string.Empty;

        public string[] Extensions { get; set; } = Array.Empty<string>();

        public NamingConvention NamingStyle { get; set; }

        /// <summary>
        /// Name of the language's hotword list shipped under Hotwords/; null when there is none.
        /// </summary>
        public string? HotwordsFile { get; set; }

        public string LlmHint { get; set; } = string.Empty;
    }
}

namespace SpeakWise.Services
{
    /// <summary>
    /// 导出格式枚举
    /// </summary>
    public enum ExportFormat
    {
        /// <summary>
        /// Selects the serialization used by IHistoryService.ExportRecordsAsync.
        /// </summary>
        Text,
        Csv,
        Json
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpeakWise.Services
{
    /// <summary>
    /// Persistent store for dictation history records. Disposable because it holds the underlying
    /// database connection resources.
    /// </summary>
    public interface IHistoryService : IDisposable
    {
        /// <summary>
        /// 添加历史记录
        /// </summary>
        Task AddRecordAsync(HistoryRecord record);
        
        /// <summary>
        /// 获取最近N条记录
        /// </summary>
        Task<IReadOnlyList<HistoryRecord>> GetRecentRecordsAsync(int count = 50);
        
        /// <summary>
        /// 按关键词搜索记录
        /// </summary>
        Task<IReadOnlyList<HistoryRecord>> SearchRecordsAsync(string keyword, int limit = 50);
        
        /// <summary>
        /// 按日期范围查询
        /// </summary>
        Task<IReadOnlyList<HistoryRecord>> GetRecordsByDateRangeAsync(DateTime startDate, DateTime endDate);
        
        /// <summary>
        /// 删除单条记录
        /// </summary>
        Task<bool> DeleteRecordAsync(long id);
        
        /// <summary>
        /// 清空所有记录
        /// </summary>
        Task ClearAllRecordsAsync();
        
        /// <summary>
        /// 获取记录总数
        /// </summary>
        Task<int> GetRecordCountAsync();
        
        /// <summary>
        /// 导出历史记录
        /// </summary>
        Task<string> ExportRecordsAsync(ExportFormat format = ExportFormat.Text);
        
        /// <summary>
        /// 初始化数据库
        /// </summary>
        Task InitializeAsync();
    }
}

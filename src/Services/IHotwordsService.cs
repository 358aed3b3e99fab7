using System;
using System.Collections.Generic;

namespace SpeakWise.Services
{
    /// <summary>
    /// 热词管理服务接口
    /// </summary>
    public interface IHotwordsService
    {
        /// <summary>
        /// 获取所有热词
        /// </summary>
        IReadOnlyList<Hotword> GetAllHotwords();

        /// <summary>
        /// 添加热词
        /// </summary>
        bool AddHotword(string word, float boost = 5.0f, string category = "默认");

        /// <summary>
        /// 批量添加热词
        /// </summary>
        void AddHotwords(IEnumerable<string> words);

        /// <summary>
        /// 移除热词
        /// </summary>
        bool RemoveHotword(string word);

        /// <summary>
        /// 清空所有热词
        /// </summary>
        void ClearAll();

        /// <summary>
        /// 从文件导入热词
        /// </summary>
        /// <returns>导入的热词数量</returns>
        int ImportFromFile(string filePath);

        /// <summary>
        /// 导出热词到文件
        /// </summary>
        void ExportToFile(string filePath);

        /// <summary>
        /// 热词总数量
        /// </summary>
        int Count { get; }

        /// <summary>
        /// 保存热词到本地
        /// </summary>
        void Save();

        /// <summary>
        /// 加载本地热词
        /// </summary>
        void Load();

        /// <summary>
        /// 获取热词文件路径
        /// </summary>
        string GetHotwordsFilePath();

        /// <summary>
        /// 热词变更事件
        /// </summary>
        event EventHandler OnHotwordsChanged;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SpeakWise.Models;

namespace SpeakWise.Services
{
    /// <summary>
    /// 热词管理：用户热词保存在 UserData/hotwords.json；
    /// 当前编程语言的热词来自随程序发布的 Hotwords/&lt;语言&gt;_hotwords.txt（每行一个），不写入用户文件
    /// </summary>
    public class HotwordsService : IHotwordsService
    {
        private static readonly string HotwordsFilePath = Path.Combine(ConfigService.UserDataPath, "hotwords.json");
        private static readonly string LanguageHotwordsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Hotwords");

        private List<Hotword> _hotwords = new();
        private List<Hotword> _languageHotwords = new();

        public event EventHandler? OnHotwordsChanged;

        public HotwordsService()
        {
            Load();
        }

        /// <summary>
        /// 当前生效的全部热词：用户热词在前，其后是当前语言的热词
        /// </summary>
        public IReadOnlyList<Hotword> GetAllHotwords() => _hotwords.Concat(_languageHotwords).ToList();

        public int Count => _hotwords.Count + _languageHotwords.Count;

        public int LanguageHotwordsCount => _languageHotwords.Count;

        public bool AddHotword(string word, float boost = 5.0f, string category = "默认")
        {
            if (!TryAdd(word, boost, category)) return false;
            OnHotwordsChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void AddHotwords(IEnumerable<string> words)
        {
            if (words.Count(w => TryAdd(w)) > 0)
            {
                OnHotwordsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool RemoveHotword(string word)
        {
            if (_hotwords.RemoveAll(h => h.Word.Equals(word.Trim(), StringComparison.OrdinalIgnoreCase)) == 0) return false;
            OnHotwordsChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void ClearAll()
        {
            _hotwords.Clear();
            OnHotwordsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 每行一个热词；空行与已有的词跳过
        /// </summary>
        public int ImportFromFile(string filePath)
        {
            var count = File.ReadLines(filePath).Count(line => TryAdd(line));
            if (count > 0)
            {
                OnHotwordsChanged?.Invoke(this, EventArgs.Empty);
            }
            return count;
        }

        /// <summary>
        /// 导出用户热词，每行一个（可再导入）
        /// </summary>
        public void ExportToFile(string filePath)
        {
            File.WriteAllLines(filePath, _hotwords.Select(h => h.Word));
        }

        public void Save()
        {
            Directory.CreateDirectory(ConfigService.UserDataPath);
            File.WriteAllText(HotwordsFilePath, JsonSerializer.Serialize(_hotwords, new JsonSerializerOptions { WriteIndented = true }));
        }

        public void Load()
        {
            _hotwords = File.Exists(HotwordsFilePath)
                ? JsonSerializer.Deserialize<List<Hotword>>(File.ReadAllText(HotwordsFilePath)) ?? new List<Hotword>()
                : new List<Hotword>();
            OnHotwordsChanged?.Invoke(this, EventArgs.Empty);
        }

        public string GetHotwordsFilePath() => HotwordsFilePath;

        /// <summary>
        /// 换上该语言随程序发布的热词表；null 或没有热词表的语言则不加载
        /// </summary>
        public void SwitchLanguage(ProgrammingLanguage? language)
        {
            var path = language?.HotwordsFile == null ? null : Path.Combine(LanguageHotwordsDir, language.HotwordsFile);
            _languageHotwords = path != null && File.Exists(path)
                ? File.ReadLines(path)
                    .Select(line => line.Trim())
                    .Where(word => word.Length > 0)
                    .Select(word => new Hotword(word, category: language!.DisplayName))
                    .ToList()
                : new List<Hotword>();
            OnHotwordsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 去空白后加入；空词与已有的词（忽略大小写）被拒绝
        /// </summary>
        private bool TryAdd(string word, float boost = 5.0f, string category = "默认")
        {
            word = word.Trim();
            if (word.Length == 0 || _hotwords.Any(h => h.Word.Equals(word, StringComparison.OrdinalIgnoreCase))) return false;
            _hotwords.Add(new Hotword(word, boost, category));
            return true;
        }
    }
}

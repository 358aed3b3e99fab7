using System;
using System.Collections.Generic;

namespace SpeakWise.Services
{
    /// <summary>
    /// 快捷键配置服务接口
    /// </summary>
    public interface IHotkeyConfigService
    {
        /// <summary>
        /// 获取指定操作的快捷键绑定
        /// </summary>
        HotkeyBinding GetBinding(HotkeyAction action);

        /// <summary>
        /// 设置指定操作的快捷键绑定
        /// </summary>
        /// <returns>是否成功（如果与其他快捷键冲突则返回false）</returns>
        bool SetBinding(HotkeyAction action, HotkeyBinding binding);

        /// <summary>
        /// 重置为默认快捷键
        /// </summary>
        void ResetToDefault(HotkeyAction? action = null);

        /// <summary>
        /// 获取所有快捷键绑定
        /// </summary>
        IReadOnlyDictionary<HotkeyAction, HotkeyBinding> GetAllBindings();

        /// <summary>
        /// 检查快捷键是否冲突
        /// </summary>
        /// <returns>冲突的操作，如果没有冲突返回null</returns>
        HotkeyAction? CheckConflict(HotkeyBinding binding, HotkeyAction? excludeAction = null);

        /// <summary>
        /// 保存配置
        /// </summary>
        void Save();

        /// <summary>
        /// 加载配置
        /// </summary>
        void Load();

        /// <summary>
        /// 快捷键变更事件
        /// </summary>
        event EventHandler<HotkeyChangedEventArgs> OnHotkeyChanged;
    }
}

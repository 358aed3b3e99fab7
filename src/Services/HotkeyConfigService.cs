/*
 * Keeps the current key binding for each HotkeyAction in memory. It starts from a fixed default
 * table and Load can overwrite it from the database. SetBinding and ResetToDefault change the map
 * and raise OnHotkeyChanged with the old and new binding. SetBinding first rejects a binding whose
 * key and modifiers another action already uses. Save and Load copy the map to and from
 * AppDatabase, blocking on its async calls and discarding any exception. Load neither checks
 * conflicts nor raises events.
 */
using System;
using System.Collections.Generic;

namespace SpeakWise.Services;

/// <summary>
/// 快捷键配置服务
/// </summary>
public class HotkeyConfigService : IHotkeyConfigService
{
    /// <summary>
    /// The live bindings that lookups, conflict checks and Save read.
    /// </summary>
    private readonly Dictionary<HotkeyAction, HotkeyBinding> _bindings = new();
    /// <summary>
    /// Filled once in the constructor and never changed afterwards, so resets always restore the
    /// same values.
    /// </summary>
    private readonly Dictionary<HotkeyAction, HotkeyBinding> _defaultBindings;

    public event EventHandler<HotkeyChangedEventArgs>? OnHotkeyChanged;

    /// <summary>
    /// Key code 0 marks a gesture binding with no single key, such as double Ctrl for SwitchMode;
    /// CheckConflict ignores such bindings.
    /// </summary>
    public HotkeyConfigService()
    {
        // 定义默认快捷键：F1 为录音切换
        _defaultBindings = new Dictionary<HotkeyAction, HotkeyBinding>
        {
            [HotkeyAction.ToggleRecording] = new HotkeyBinding(VirtualKeys.VK_F1, HotkeyService.MOD_NONE, "F1"),
            [HotkeyAction.Cancel] = new HotkeyBinding(VirtualKeys.VK_ESCAPE, HotkeyService.MOD_NONE, "Esc"),
            [HotkeyAction.SwitchMode] = new HotkeyBinding(0, HotkeyService.MOD_NONE, "双击 Ctrl"),
            [HotkeyAction.RedoRecording] = new HotkeyBinding(VirtualKeys.VK_Z, HotkeyService.MOD_CONTROL | HotkeyService.MOD_SHIFT, "Ctrl+Shift+Z"),
            [HotkeyAction.RefineSelection] = new HotkeyBinding(VirtualKeys.VK_F2, HotkeyService.MOD_CONTROL, "Ctrl+F2"),
        };

        // 初始化为默认值
        foreach (var kvp in _defaultBindings)
        {
            // Copies each default so the live map and the default table never share a binding
            // object, and a changed binding leaves its default intact.
            _bindings[kvp.Key] = new HotkeyBinding(kvp.Value.Key, kvp.Value.Modifiers, kvp.Value.DisplayName);
        }
    }

    public HotkeyBinding? GetBinding(HotkeyAction action)
    {
        // The constructor fills every default action, so null appears only for actions outside
        // that table.
        return _bindings.TryGetValue(action, out var binding) ? binding : null;
    }

    public bool SetBinding(HotkeyAction action, HotkeyBinding binding)
    {
        // A null binding is refused with false and raises no event.
        if (binding is null)
            return false;

        // 检查冲突
        var conflict = CheckConflict(binding, action);
        // On a conflict nothing changes and no event fires. Callers can use CheckConflict to learn
        // which action holds the keys.
        if (conflict is not null)
            return false; // 冲突时拒绝设置

        // Old may be null when the action had no entry yet.
        var oldBinding = _bindings.TryGetValue(action, out var old) ? old : null;
        _bindings[action] = binding;

        // Raised after the map already holds the new binding, so handlers reading GetBinding see
        // the new value.
        OnHotkeyChanged?.Invoke(this, new HotkeyChangedEventArgs(action, oldBinding, binding));
        return true;
    }

    public void ResetToDefault(HotkeyAction? action = null)
    {
        if (action.HasValue)
        {
            // An action without a default is left untouched and raises no event.
            if (_defaultBindings.TryGetValue(action.Value, out var defaultBinding))
            {
                var oldBinding = _bindings.TryGetValue(action.Value, out var old) ? old : null;
                _bindings[action.Value] = new HotkeyBinding(defaultBinding.Key, defaultBinding.Modifiers, defaultBinding.DisplayName);
                OnHotkeyChanged?.Invoke(this, new HotkeyChangedEventArgs(action.Value, oldBinding, _bindings[action.Value]));
            }
        }
        else
        {
            // Raises one event per default action, even when a binding already matched its
            // default.
            foreach (var kvp in _defaultBindings)
            {
                var oldBinding = _bindings.TryGetValue(kvp.Key, out var old) ? old : null;
                _bindings[kvp.Key] = new HotkeyBinding(kvp.Value.Key, kvp.Value.Modifiers, kvp.Value.DisplayName);
                OnHotkeyChanged?.Invoke(this, new HotkeyChangedEventArgs(kvp.Key, oldBinding, _bindings[kvp.Key]));
            }
        }
    }

    /// <summary>
    /// Returns the live dictionary rather than a copy, so later changes show through it.
    /// </summary>
    public IReadOnlyDictionary<HotkeyAction, HotkeyBinding> GetAllBindings() => _bindings;

    public HotkeyAction? CheckConflict(HotkeyBinding binding, HotkeyAction? excludeAction = null)
    {
        // Because key 0 is skipped, any number of gesture bindings can coexist.
        if (binding.Key == 0)
            return null; // 无按键的快捷键（如双击 Ctrl）不检查冲突

        foreach (var kvp in _bindings)
        {
            // Excluding the action being set lets it keep or reassign its own keys: setting
            // ToggleRecording to F1 again finds no conflict.
            if (excludeAction.HasValue && kvp.Key == excludeAction.Value)
                continue;

            // Modifiers must be equal as well. With the defaults, plain F2 does not conflict, but
            // Ctrl+F2 returns RefineSelection.
            if (kvp.Value.Key == binding.Key && kvp.Value.Modifiers == binding.Modifiers)
                return kvp.Key;
        }

        return null;
    }

    public void Save()
    {
        try
        {
            // 同步保存快捷键配置
            var bindingsData = new Dictionary<string, HotkeyBindingData>();
            foreach (var kvp in _bindings)
            {
                // Keyed by the enum name, which Load turns back with Enum.TryParse.
                bindingsData[kvp.Key.ToString()] = new HotkeyBindingData
                {
                    KeyCode = kvp.Value.Key,
                    Modifiers = kvp.Value.Modifiers,
                    DisplayName = kvp.Value.DisplayName,
                    IsEnabled = kvp.Value.IsEnabled
                };
            }
            // Blocks the calling thread until the database write completes.
            AppDatabase.Instance.SaveAllHotkeyBindingsAsync(bindingsData).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
        }
    }

    public void Load()
    {
        try
        {
            // 同步加载快捷键配置
            var loaded = AppDatabase.Instance.GetAllHotkeyBindingsAsync().GetAwaiter().GetResult();
            // An empty store leaves the current bindings, normally the defaults, in place.
            if (loaded.Count == 0)
            {
                return;
            }

            foreach (var kvp in loaded)
            {
                // Unknown names are skipped, and actions missing from the store keep their current
                // binding. Stored entries replace bindings directly, IsEnabled included, without a
                // conflict check or OnHotkeyChanged.
                if (Enum.TryParse<HotkeyAction>(kvp.Key, out var action))
                {
                    _bindings[action] = new HotkeyBinding
                    {
                        Key = kvp.Value.KeyCode,
                        Modifiers = kvp.Value.Modifiers,
                        DisplayName = kvp.Value.DisplayName,
                        IsEnabled = kvp.Value.IsEnabled
                    };
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 获取操作类型的显示名称
    /// </summary>
    public static string GetActionDisplayName(HotkeyAction action) => action switch
    {
        HotkeyAction.ToggleRecording => "开始/停止录音",
        HotkeyAction.Cancel => "取消当前操作",
        HotkeyAction.SwitchMode => "切换模式",
        HotkeyAction.RedoRecording => "重说",
        HotkeyAction.RefineSelection => "划词润色",
        _ => action.ToString()
    };
}

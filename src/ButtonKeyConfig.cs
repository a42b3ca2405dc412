/*
 * Holds key configuration edits in static memory until ButtonImageManager.SavePositions writes
 * them together with the button positions. SaveConfig and DeleteConfig only record pending updates
 * and deletion marks. LoadAllConfigs and GetConfig read the saved configurations through
 * ButtonPositionConfig and overlay those marks, so readers see edits before they are written.
 * SavePositions calls ClearPendingConfigs after writing, and the state is shared by all callers in
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace OblaNia
{
    /// <summary>
    /// 按键配置数据结构
    /// </summary>
    [Serializable]
    public class ButtonKeyConfigData
    {
        /// <summary>
        /// The key under which a config is stored in the pending, deleted and saved collections.
        /// </summary>
        public int KeyIndex { get; set; }          // 按键索引
        public string DisplayName { get; set; }     // 按键显示名称
        public byte KeyCode { get; set; }          // 键盘键值
        public byte ConfigType { get; set; }         // 配置类型
        public byte MouseButton { get; set; }        // 鼠标键值
        public byte TurboEnable { get; set; }       // 连发使能
        public byte MacroGroup { get; set; }        // 宏组编号
    }

    /// <summary>
    /// 按键配置管理类
    /// 按键配置的保存和加载现在与位置信息一同保存
    /// </summary>
    public class ButtonKeyConfig
    {
        /// <summary>
        /// 待保存的配置（当SaveConfig被调用但SavePositions还未被调用时，保存在这里）
        /// </summary>
        private static Dictionary<int, ButtonKeyConfigData> pendingConfigs = null;
        
        /// <summary>
        /// 待删除的配置（当DeleteConfig被调用时加入，在SavePositions时统一处理）
        /// </summary>
        private static HashSet<int> deletedConfigs = null;

        /// <summary>
        /// 加载所有按键配置
        /// 从按键位置配置加载，并合并待保存和待删除的配置
        /// </summary>
        public static Dictionary<int, ButtonKeyConfigData> LoadAllConfigs()
        {
            // 从位置配置文件加载按键配置（统一保存）
            var configs = ButtonPositionConfig.LoadButtonKeyConfigs();
            
            // 如果有待保存的配置，合并到返回的配置中（确保读取时能看到刚刚更新的配置）
            if (pendingConfigs != null && pendingConfigs.Count > 0)
            {
                // Pending entries overwrite loaded entries with the same key, and deletions are
                // removed afterwards. SaveConfig and DeleteConfig each clear the other's mark, so
                // a key is never both pending and deleted through them.
                foreach (var kvp in pendingConfigs)
                {
                    configs[kvp.Key] = kvp.Value; // 待保存的配置会覆盖文件中的配置
                }
            }
            
            // 如果有待删除的配置，从返回的配置中移除（确保读取时不会看到已删除的配置）
            if (deletedConfigs != null && deletedConfigs.Count > 0)
            {
                foreach (var keyIndex in deletedConfigs)
                {
                    if (configs.ContainsKey(keyIndex))
                    {
                        configs.Remove(keyIndex);
                    }
                }
            }
            
            return configs;
        }

        /// <summary>
        /// 保存所有按键配置
        /// 注意：按键配置现在与位置信息一起保存（通过SavePositions调用）
        /// 此方法仅记录日志
        /// </summary>
        public static void SaveAllConfigs(Dictionary<int, ButtonKeyConfigData> configs)
        {
            // Only logs; nothing is stored or written.
            Debug.WriteLine($"保存了 {configs.Count} 个按键配置（待与位置信息一起保存）");
        }

        /// <summary>
        /// 保存单个按键配置（更新内存缓存，等待与位置信息一起保存）
        /// </summary>
        public static void SaveConfig(ButtonKeyConfigData config)
        {
            // 更新内存缓存（如果SavePositions还未被调用，配置会保存在这里）
            if (pendingConfigs == null)
            {
                // Created lazily, and set back to null by ClearPendingConfigs.
                pendingConfigs = new Dictionary<int, ButtonKeyConfigData>();
            }
            
            // 如果之前标记为删除，先取消删除标记（因为现在要保存）
            if (deletedConfigs != null && deletedConfigs.Contains(config.KeyIndex))
            {
                deletedConfigs.Remove(config.KeyIndex);
            }
            
            // The caller's object itself is stored, so later changes to it show up in the pending
            // data.
            pendingConfigs[config.KeyIndex] = config;
            
            Debug.WriteLine($"按键配置已更新（KeyIndex={config.KeyIndex}），等待保存位置信息时一起保存");
        }

        /// <summary>
        /// 删除按键配置（在下次保存位置信息时删除）
        /// 注意：删除操作会在下次调用SavePositions时执行，不会立即修改文件
        /// </summary>
        public static void DeleteConfig(int keyIndex)
        {
            // 如果pendingConfigs为null，先创建一个空字典
            if (pendingConfigs == null)
            {
                // Deleting a key that was never saved still records the mark; at save time there
                // is then nothing to remove.
                pendingConfigs = new Dictionary<int, ButtonKeyConfigData>();
            }
            
            // 如果deletedConfigs为null，先创建一个空集合
            if (deletedConfigs == null)
            {
                deletedConfigs = new HashSet<int>();
            }
            
            // 从待保存的缓存中移除（如果存在）
            if (pendingConfigs.ContainsKey(keyIndex))
            {
                pendingConfigs.Remove(keyIndex);
            }
            
            // 标记为待删除（在下次SavePositions时处理）
            deletedConfigs.Add(keyIndex);
            
            Debug.WriteLine($"按键配置已删除（KeyIndex={keyIndex}），等待保存位置信息时一起保存");
        }
        
        /// <summary>
        /// 获取待保存的配置（供ButtonImageManager.SavePositions调用）
        /// </summary>
        internal static Dictionary<int, ButtonKeyConfigData> GetPendingConfigs()
        {
            // Returns the live dictionary when one exists, otherwise a new empty one that is not
            // kept.
            return pendingConfigs ?? new Dictionary<int, ButtonKeyConfigData>();
        }
        
        /// <summary>
        /// 获取待删除的配置列表（供ButtonImageManager.SavePositions调用）
        /// </summary>
        internal static HashSet<int> GetDeletedConfigs()
        {
            return deletedConfigs ?? new HashSet<int>();
        }
        
        /// <summary>
        /// 清空待保存的配置和删除标记（供ButtonImageManager.SavePositions调用）
        /// </summary>
        internal static void ClearPendingConfigs()
        {
            // Setting both to null means the next SaveConfig or DeleteConfig starts with fresh
            // collections.
            pendingConfigs = null;
            deletedConfigs = null;
        }

        /// <summary>
        /// 获取指定按键的配置
        /// </summary>
        public static ButtonKeyConfigData GetConfig(int keyIndex)
        {
            // Each call reloads from ButtonPositionConfig and applies the pending updates and
            // deletion marks.
            var configs = LoadAllConfigs();
            return configs.ContainsKey(keyIndex) ? configs[keyIndex] : null;
        }

        /// <summary>
        /// 配置数据结构
        /// </summary>
        [Serializable]
        public class ConfigData
        {
            public List<ButtonKeyConfigData> ButtonConfigs { get; set; }

            /// <summary>
            /// Starts with an empty list, so ButtonConfigs is not null right after construction.
            /// </summary>
            public ConfigData()
            {
                ButtonConfigs = new List<ButtonKeyConfigData>();
            }
        }
    }
}

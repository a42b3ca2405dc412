using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace OblaNia
{
    /// <summary>
    /// 按键位置配置（button_positions.xml，位于程序目录）
    /// 保存每个按键的位置、边界框、非透明像素、键索引以及按键映射配置
    /// </summary>
    public class ButtonPositionConfig
    {
        private static string ConfigFilePath => Path.Combine(Application.StartupPath, "button_positions.xml");

        /// <summary>
        /// 配置数据结构
        /// </summary>
        [Serializable]
        public class ConfigData
        {
            public List<ButtonPositionData> ButtonPositions { get; set; }

            public ConfigData()
            {
                ButtonPositions = new List<ButtonPositionData>();
            }
        }

        /// <summary>
        /// 单个按键的位置与映射数据
        /// </summary>
        [Serializable]
        public class ButtonPositionData
        {
            public string ButtonName { get; set; }
            public int KeyIndex { get; set; }
            public int OffsetX { get; set; }
            public int OffsetY { get; set; }
            public int BoundingBoxX { get; set; }
            public int BoundingBoxY { get; set; }
            public int BoundingBoxWidth { get; set; }
            public int BoundingBoxHeight { get; set; }
            public string NonTransparentPixels { get; set; }   // "x,y;x,y"格式
            public string DisplayName { get; set; }
            public int KeyCode { get; set; }
            public int ConfigType { get; set; }
            public int MouseButton { get; set; }
            public int TurboEnable { get; set; }
            public int MacroGroup { get; set; }
        }

        /// <summary>
        /// 读取配置文件，文件不存在或无法读取时返回空配置
        /// </summary>
        private static List<ButtonPositionData> LoadEntries()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    var serializer = new XmlSerializer(typeof(ConfigData));
                    using (FileStream fs = new FileStream(ConfigFilePath, FileMode.Open, FileAccess.Read))
                    using (XmlReader reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        var configData = (ConfigData)serializer.Deserialize(reader);
                        if (configData?.ButtonPositions != null)
                            return configData.ButtonPositions.Where(p => p != null && p.ButtonName != null).ToList();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"读取按键位置配置失败: {ex.Message}");
            }
            return new List<ButtonPositionData>();
        }

        /// <summary>
        /// 加载按键位置（背景图坐标）
        /// </summary>
        public static Dictionary<string, Point> LoadButtonPositions()
        {
            var result = new Dictionary<string, Point>();
            foreach (var p in LoadEntries())
                result[p.ButtonName] = new Point(p.OffsetX, p.OffsetY);
            return result;
        }

        /// <summary>
        /// 加载按键边界框
        /// </summary>
        public static Dictionary<string, Rectangle> LoadBoundingBoxes()
        {
            var result = new Dictionary<string, Rectangle>();
            foreach (var p in LoadEntries())
                result[p.ButtonName] = new Rectangle(p.BoundingBoxX, p.BoundingBoxY, p.BoundingBoxWidth, p.BoundingBoxHeight);
            return result;
        }

        /// <summary>
        /// 加载非透明像素集合；没有像素的条目（如配置文件中的""）不返回，加载时重新分析图片
        /// </summary>
        public static Dictionary<string, HashSet<Point>> LoadNonTransparentPixels()
        {
            var result = new Dictionary<string, HashSet<Point>>();
            foreach (var p in LoadEntries())
            {
                if (string.IsNullOrEmpty(p.NonTransparentPixels))
                    continue;
                var pixels = new HashSet<Point>();
                foreach (string pair in p.NonTransparentPixels.Split(';'))
                {
                    string[] xy = pair.Split(',');
                    pixels.Add(new Point(int.Parse(xy[0]), int.Parse(xy[1])));
                }
                result[p.ButtonName] = pixels;
            }
            return result;
        }

        /// <summary>
        /// 加载按键索引
        /// </summary>
        public static Dictionary<string, int> LoadKeyIndexes()
        {
            var result = new Dictionary<string, int>();
            foreach (var p in LoadEntries())
                result[p.ButtonName] = p.KeyIndex;
            return result;
        }

        /// <summary>
        /// 加载按键映射配置（按KeyIndex），只返回已配置（ConfigType大于0）的按键
        /// </summary>
        public static Dictionary<int, ButtonKeyConfigData> LoadButtonKeyConfigs()
        {
            var result = new Dictionary<int, ButtonKeyConfigData>();
            foreach (var p in LoadEntries().Where(p => p.ConfigType > 0))
            {
                result[p.KeyIndex] = new ButtonKeyConfigData
                {
                    KeyIndex = p.KeyIndex,
                    DisplayName = p.DisplayName,
                    KeyCode = (byte)p.KeyCode,
                    ConfigType = (byte)p.ConfigType,
                    MouseButton = (byte)p.MouseButton,
                    TurboEnable = (byte)p.TurboEnable,
                    MacroGroup = (byte)p.MacroGroup
                };
            }
            return result;
        }

        /// <summary>
        /// 保存按键位置和按键映射配置
        /// 给出的按键整条覆盖，文件中其他按键的条目保留
        /// </summary>
        public static void SaveButtonPositions(Dictionary<string, Point> positions, Dictionary<string, Rectangle> boundingBoxes, Dictionary<string, HashSet<Point>> nonTransparentPixels, Dictionary<string, int> keyIndexes, Dictionary<int, ButtonKeyConfigData> keyConfigs)
        {
            try
            {
                var configData = new ConfigData();
                foreach (var kvp in positions)
                {
                    Rectangle box = boundingBoxes.TryGetValue(kvp.Key, out var b) ? b : Rectangle.Empty;
                    int keyIndex = keyIndexes.TryGetValue(kvp.Key, out var k) ? k : -1;
                    keyConfigs.TryGetValue(keyIndex, out var keyConfig);
                    nonTransparentPixels.TryGetValue(kvp.Key, out var pixels);
                    configData.ButtonPositions.Add(new ButtonPositionData
                    {
                        ButtonName = kvp.Key,
                        KeyIndex = keyIndex,
                        OffsetX = kvp.Value.X,
                        OffsetY = kvp.Value.Y,
                        BoundingBoxX = box.X,
                        BoundingBoxY = box.Y,
                        BoundingBoxWidth = box.Width,
                        BoundingBoxHeight = box.Height,
                        NonTransparentPixels = pixels == null ? "" : string.Join(";", pixels.Select(p => $"{p.X},{p.Y}")),
                        DisplayName = keyConfig?.DisplayName ?? kvp.Key,
                        KeyCode = keyConfig?.KeyCode ?? 0,
                        ConfigType = keyConfig?.ConfigType ?? 0,
                        MouseButton = keyConfig?.MouseButton ?? 0,
                        TurboEnable = keyConfig?.TurboEnable ?? 0,
                        MacroGroup = keyConfig?.MacroGroup ?? 255
                    });
                }

                // 保留文件中未给出的按键条目
                configData.ButtonPositions.AddRange(LoadEntries().Where(p => !positions.ContainsKey(p.ButtonName)));

                var serializer = new XmlSerializer(typeof(ConfigData));
                using (FileStream fs = new FileStream(ConfigFilePath, FileMode.Create))
                {
                    serializer.Serialize(fs, configData);
                }

                Debug.WriteLine($"保存了 {configData.ButtonPositions.Count} 个按键位置配置到 {ConfigFilePath}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"保存按键位置配置失败: {ex.Message}");
                throw;
            }
        }
    }
}

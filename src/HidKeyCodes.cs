using System.Collections.Generic;

namespace OblaNia
{
    /// <summary>
    /// USB HID键码表：下拉列表中提供的键名及其用法ID（键盘页），以及三个鼠标键（按键页的用法ID 1~3）
    /// </summary>
    public static class HidKeyCodes
    {
        private static readonly string[] MouseKeyNames = { "鼠标左键", "鼠标右键", "鼠标中键" };

        /// <summary>
        /// 键名到键码的映射，键名按下拉列表中的顺序保存
        /// </summary>
        private static readonly List<KeyValuePair<string, byte>> keys = BuildKeyList();

        private static List<KeyValuePair<string, byte>> BuildKeyList()
        {
            var list = new List<KeyValuePair<string, byte>>();
            // A~Z 为 0x04~0x1D，1~9、0 为 0x1E~0x27，F1~F12 为 0x3A~0x45
            for (int i = 0; i < 26; i++)
                list.Add(new KeyValuePair<string, byte>(((char)('A' + i)).ToString(), (byte)(0x04 + i)));
            for (int i = 0; i < 10; i++)
                list.Add(new KeyValuePair<string, byte>(((i + 1) % 10).ToString(), (byte)(0x1E + i)));
            // 0x28~0x39，其中0x32（非美式键盘的#）不提供
            string[] names = { "Enter", "Esc", "Backspace", "Tab", "Space", "-", "=", "[", "]", "\\", null, ";", "'", "`", ",", ".", "/", "CapsLock" };
            for (int i = 0; i < names.Length; i++)
                if (names[i] != null)
                    list.Add(new KeyValuePair<string, byte>(names[i], (byte)(0x28 + i)));
            for (int i = 0; i < 12; i++)
                list.Add(new KeyValuePair<string, byte>("F" + (i + 1), (byte)(0x3A + i)));
            names = new[] { "PrintScreen", "ScrollLock", "Pause", "Insert", "Home", "PageUp", "Delete", "End", "PageDown", "Right", "Left", "Down", "Up" };
            for (int i = 0; i < names.Length; i++)
                list.Add(new KeyValuePair<string, byte>(names[i], (byte)(0x46 + i)));
            names = new[] { "LeftCtrl", "LeftShift", "LeftAlt", "LeftWin", "RightCtrl", "RightShift", "RightAlt", "RightWin" };
            for (int i = 0; i < names.Length; i++)
                list.Add(new KeyValuePair<string, byte>(names[i], (byte)(0xE0 + i)));
            for (int i = 0; i < MouseKeyNames.Length; i++)
                list.Add(new KeyValuePair<string, byte>(MouseKeyNames[i], (byte)(i + 1)));
            return list;
        }

        /// <summary>
        /// 获取所有键名（键盘键在前，鼠标键在后）
        /// </summary>
        public static List<string> GetAllKeyNames()
        {
            return keys.ConvertAll(k => k.Key);
        }

        /// <summary>
        /// 获取键名对应的键码，未知键名返回null
        /// </summary>
        public static byte? GetKeyCode(string keyName)
        {
            foreach (var k in keys)
            {
                if (k.Key == keyName)
                    return k.Value;
            }
            return null;
        }

        /// <summary>
        /// 判断键名是否为鼠标键
        /// </summary>
        public static bool IsMouseKey(string keyName)
        {
            return System.Array.IndexOf(MouseKeyNames, keyName) >= 0;
        }
    }
}

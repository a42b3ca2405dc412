namespace OblaNia
{
    /// <summary>
    /// 手柄板载按键配置记录（与设备报告中的7字节记录一一对应）
    /// </summary>
    public class KeyConfigItem
    {
        public byte Valid { get; set; }             // 0xAA=有效，其他值=清除
        public byte KeyIndex { get; set; }          // 按键索引（槽位号）
        public byte ConfigType { get; set; }        // 配置类型
        public byte TargetKeycode { get; set; }     // 目标键码（USB HID用法ID）
        public byte MouseButton { get; set; }       // 鼠标键值
        public byte TurboEnable { get; set; }       // 连发使能
        public byte MacroGroup { get; set; }        // 宏组编号
    }
}

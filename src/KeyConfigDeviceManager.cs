using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace OblaNia
{
    /// <summary>
    /// 手柄板载按键配置管理器：通过USBMonitor打开的HID设备读写按键配置
    /// 
    /// 报告格式（输出报告和输入报告都是REPORT_LENGTH=65字节：报告ID 0x00 + 64字节数据）：
    ///   [0]    报告ID，固定0x00
    ///   [1]    命令：CMD_WRITE_KEY=0x01 写入槽位，CMD_READ_KEY=0x02 读取槽位
    ///   [2]    状态：输出报告填0；输入报告中0x00=成功，0x01=槽位号超出范围，0x02=未知命令
    ///   [3..9] 按键记录：Valid, KeyIndex, ConfigType, TargetKeycode, MouseButton, TurboEnable, MacroGroup
    ///   其余字节填0
    /// 每发送一个输出报告（WriteFile），设备回应一个输入报告（ReadFile），回显命令并带回该槽位执行命令后的记录。
    /// 写入时Valid=0xAA的记录保存到KeyIndex槽位，Valid为其他值时清空该槽位；读取时只用到KeyIndex。
    /// 设备共有KEY_SLOT_COUNT个槽位，对应Images/btnimg中的KEY0~KEY15。
    /// </summary>
    public class KeyConfigDeviceManager
    {
        /// <summary>
        /// 设备按键槽位数量（KEY0~KEY15）
        /// </summary>
        public const int KEY_SLOT_COUNT = 16;
        private const int REPORT_LENGTH = 65;
        private const byte CMD_WRITE_KEY = 0x01;
        private const byte CMD_READ_KEY = 0x02;
        private const byte VALID_RECORD = 0xAA;

        private IntPtr deviceHandle = USBMonitor.INVALID_HANDLE_VALUE;
        private readonly object ioLock = new object();

        /// <summary>
        /// 连接指定VID/PID的设备
        /// </summary>
        public bool ConnectDevice(uint vid, uint pid)
        {
            lock (ioLock)
            {
                try
                {
                    DisconnectDevice();
                    deviceHandle = USBMonitor.OpenHidDevice(vid, pid);
                    Debug.WriteLine(IsConnected() ? $"设备已连接: VID=0x{vid:X4}, PID=0x{pid:X4}" : $"未找到设备: VID=0x{vid:X4}, PID=0x{pid:X4}");
                }
                catch (Exception ex)
                {
                    // 没有hid.dll等系统库（如非Windows系统）时也视为设备不存在
                    Debug.WriteLine($"连接设备时发生错误: {ex.Message}");
                    deviceHandle = USBMonitor.INVALID_HANDLE_VALUE;
                }
                return IsConnected();
            }
        }

        /// <summary>
        /// 设备是否已连接
        /// </summary>
        public bool IsConnected()
        {
            return deviceHandle != USBMonitor.INVALID_HANDLE_VALUE;
        }

        /// <summary>
        /// 断开设备连接
        /// </summary>
        public void DisconnectDevice()
        {
            lock (ioLock)
            {
                if (IsConnected())
                {
                    USBMonitor.CloseHandle(deviceHandle);
                    deviceHandle = USBMonitor.INVALID_HANDLE_VALUE;
                }
            }
        }

        /// <summary>
        /// 写入一个按键配置（Valid不为0xAA时清空该槽位）
        /// </summary>
        public bool WriteKeyConfig(KeyConfigItem config, out string error)
        {
            return SendCommand(CMD_WRITE_KEY, config, out _, out error);
        }

        /// <summary>
        /// 清除一个按键配置
        /// </summary>
        public bool ClearKeyConfig(byte keyIndex, out string error)
        {
            return WriteKeyConfig(new KeyConfigItem { Valid = 0, KeyIndex = keyIndex, MacroGroup = 255 }, out error);
        }

        /// <summary>
        /// 清除设备上所有按键配置
        /// </summary>
        public bool ClearAllConfigs(out string error)
        {
            error = string.Empty;
            for (int i = 0; i < KEY_SLOT_COUNT; i++)
            {
                if (!ClearKeyConfig((byte)i, out error))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// 读取设备上所有有效（Valid=0xAA）的按键配置，失败时返回null
        /// </summary>
        public Dictionary<byte, KeyConfigItem> ReadAllConfigs(out string error)
        {
            var configs = new Dictionary<byte, KeyConfigItem>();
            for (int i = 0; i < KEY_SLOT_COUNT; i++)
            {
                KeyConfigItem record;
                if (!SendCommand(CMD_READ_KEY, new KeyConfigItem { KeyIndex = (byte)i }, out record, out error))
                    return null;
                if (record.Valid == VALID_RECORD)
                    configs[record.KeyIndex] = record;
            }
            error = string.Empty;
            return configs;
        }

        /// <summary>
        /// 发送一个命令报告并读取设备的回应报告
        /// </summary>
        private bool SendCommand(byte command, KeyConfigItem config, out KeyConfigItem record, out string error)
        {
            record = null;
            lock (ioLock)
            {
                if (!IsConnected())
                {
                    error = "设备未连接";
                    return false;
                }

                try
                {
                    byte[] report = new byte[REPORT_LENGTH];
                    report[1] = command;
                    report[3] = config.Valid;
                    report[4] = config.KeyIndex;
                    report[5] = config.ConfigType;
                    report[6] = config.TargetKeycode;
                    report[7] = config.MouseButton;
                    report[8] = config.TurboEnable;
                    report[9] = config.MacroGroup;

                    int transferred;
                    if (!USBMonitor.WriteFile(deviceHandle, report, REPORT_LENGTH, out transferred, IntPtr.Zero) || transferred != REPORT_LENGTH)
                    {
                        error = "发送报告失败";
                        return false;
                    }

                    byte[] answer = new byte[REPORT_LENGTH];
                    if (!USBMonitor.ReadFile(deviceHandle, answer, REPORT_LENGTH, out transferred, IntPtr.Zero) || transferred != REPORT_LENGTH || answer[1] != command)
                    {
                        error = "读取设备回应失败";
                        return false;
                    }
                    if (answer[2] != 0)
                    {
                        error = $"设备拒绝了命令0x{command:X2}（状态0x{answer[2]:X2}，KeyIndex={config.KeyIndex}）";
                        return false;
                    }

                    record = new KeyConfigItem
                    {
                        Valid = answer[3],
                        KeyIndex = answer[4],
                        ConfigType = answer[5],
                        TargetKeycode = answer[6],
                        MouseButton = answer[7],
                        TurboEnable = answer[8],
                        MacroGroup = answer[9]
                    };
                    error = string.Empty;
                    return true;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"与设备通信时发生错误: {ex.Message}");
                    error = ex.Message;
                    return false;
                }
            }
        }
    }
}

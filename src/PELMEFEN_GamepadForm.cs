/*
 * Shows a gamepad picture whose buttons are remapped by clicking, and keeps the mappings in step
 * between local XML files and a USB device. The constructor builds the controls, registers for
 * device-change messages, starts a background connection and loads images and saved mappings;
 * WndProc then reconnects or disconnects when a matching device is plugged or unplugged. Mouse
 * handlers find the button under the cursor by pixel tests, Paint draws the hover overlay and
 * label, and ApplyKeyConfig applies a chosen key. Toolbar handlers do bulk clear, read and load
 * work on worker threads that share the connection flags under deviceLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace OblaNia
{
    /// <summary>
    /// BOBE游戏手柄UI显示界面
    /// </summary>
    public class PELMEFEN_GamepadForm : Form
    {
        // ==================== 控件 ====================
        private PictureBox pictureBox;
        private Button btnClearAllConfigs; // 清除所有配置按钮
        private Button btnReadDeviceConfigs; // 读取板载配置按钮
        private Panel statusIndicator; // 状态指示灯
        private Button btnSaveConfig; // 保存配置按钮
        private ComboBox comboConfigList; // 配置列表下拉框
        private Button btnLoadConfig; // 加载配置按钮
        private System.ComponentModel.IContainer components = null;
        
        // ==================== 私有字段 ====================
        private ButtonImageManager buttonImageManager;
        /// <summary>
        /// Set by LoadButtonImages to the first candidate folder that exists, or left null when
        /// none exists. In that case no ButtonImageManager is created, so the mouse, paint and bulk
        /// handlers find it null and skip their button work.
        /// </summary>
        private string imageDirectory;
        /// <summary>
        /// Button currently under the cursor, or null. MouseMove compares it by reference with the
        /// freshly found button so the displayed image is rebuilt only when the hovered button
        /// changes, and PictureBox_Paint draws its overlay from it.
        /// </summary>
        private ButtonImageManager.ButtonInfo hoveredButton = null;
        /// <summary>
        /// Unmodified background kept apart from pictureBox.Image. Each hover change replaces the
        /// displayed bitmap with a new copy of this one, so overlays drawn in Paint never build up
        /// on it. While it is null the mouse and paint handlers do nothing.
        /// </summary>
        private Bitmap baseImage = null;
        
        // 设备管理相关
        private KeyConfigDeviceManager deviceManager;
        /// <summary>
        /// True after a successful ConnectDevice and false again after DisconnectDevice. The UI
        /// thread and the connect, clear, read and load worker threads all read or write it, which
        /// is why every access takes deviceLock; the status light colour is taken from it.
        /// </summary>
        private bool isDeviceConnected = false;
        /// <summary>
        /// Guards isDeviceConnected and isConnecting. The clear, read and load workers also hold it
        /// across whole device calls such as ClearAllConfigs and ReadAllConfigs, so a
        /// TryConnectDevice started meanwhile waits at its first lock until such a call has
        /// finished.
        /// </summary>
        private object deviceLock = new object();
        /// <summary>
        /// Set while TryConnectDevice is running so that a second matching arrival notice during
        /// the attempt returns at once instead of starting another connect. Every exit path taken
        /// after it is set clears it again, on success, failure or exception.
        /// </summary>
        private bool isConnecting = false;
        
        // USB设备插拔检测相关
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);
        
        /// <summary>
        /// Counterpart of the registration above; OnFormClosing passes it the handle kept in
        /// hDevNotify, and its bool result with SetLastError lets a failure be logged with the
        /// Win32 error code.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterDeviceNotification(IntPtr Handle);
        
        /// <summary>
        /// Managed copy of the Win32 device-interface broadcast filter, laid out sequentially so
        /// StructureToPtr writes the fields in declaration order. For registration it carries the
        /// HID interface class GUID; the one-element name array reserves the single trailing
        /// character the native layout ends with, and Marshal.SizeOf counts it in dbcc_size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public char[] dbcc_name;
        }
        
        /// <summary>
        /// Standard Win32 values: the device-change window message, its arrival and
        /// removal-complete event codes carried in wParam, the device-interface broadcast type, and
        /// the flag telling the registration that the recipient is a window handle.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        /// <summary>
        /// Handle returned by the registration, or IntPtr.Zero while registration has not run or
        /// has failed. OnFormClosing unregisters it only when it is non-zero and then zeroes it, so
        /// it is never unregistered twice.
        /// </summary>
        private IntPtr hDevNotify = IntPtr.Zero;
        
        // VID/PID常量
        private const uint USB_VID = 0x353F;  // 13655
        /// <summary>
        /// Together with the VID above, these are passed to ConnectDevice and also formatted as
        /// four-digit hex by IsTargetDevice to recognise the device in plug and unplug notices.
        /// </summary>
        private const uint USB_PID = 0x812B;  // 33067
        
        // 基准图片尺寸（像素）
        private const int BASE_IMAGE_WIDTH = 768;
        /// <summary>
        /// The picture box is created with exactly this size, so mouse coordinates inside it map
        /// one to one onto background pixels; all hit tests clamp points to 0..767 horizontally and
        /// 0..613 vertically.
        /// </summary>
        private const int BASE_IMAGE_HEIGHT = 614;

        /// <summary>
        /// The steps run in this order on purpose: controls must exist before the window handle is
        /// used for registration and before images go into pictureBox, and LoadSavedConfigs needs
        /// the ButtonImageManager that LoadButtonImages creates, otherwise its null check makes it
        /// do nothing.
        /// </summary>
        public PELMEFEN_GamepadForm()
        {
            // 在构造函数中完成所有初始化工作
            try
            {
                // 初始化窗体
                InitializeComponent();
                
                // 注册USB设备插拔通知（在窗体创建后）
                RegisterDeviceNotification();
                
                // 初始化设备管理器
                InitializeDeviceManager();
                
                // 初始化按键图片
                LoadButtonImages();

                // 加载保存的配置
                LoadSavedConfigs();
                
                // 初始化状态指示灯
                UpdateStatusIndicator();
                
                // 加载配置文件列表
                LoadConfigList();
            }
            catch (SEHException ex)
            {
                // Both catch blocks report and swallow the error so the window still opens; the
                // steps after the one that threw are skipped, leaving their parts of the form
                // without data.
                Debug.WriteLine($"初始化时发生系统异常（SEHException）: {ex.Message}");
                MessageBox.Show($"初始化时发生系统异常: {ex.Message}\n\n程序将继续运行，但某些功能可能不可用。", 
                    "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"初始化时发生错误: {ex.Message}");
                MessageBox.Show($"初始化时发生错误: {ex.Message}\n\n程序将继续运行，但某些功能可能不可用。", 
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 初始化设备管理器
        /// </summary>
        private void InitializeDeviceManager()
        {
            try
            {
                // The manager is created on the UI thread, but connecting happens on a worker
                // thread so the 500 ms pause and the ConnectDevice call hold up neither the
                // constructor nor the message loop.
                deviceManager = new KeyConfigDeviceManager();
                
                // 在后台线程连接设备（延迟一下，确保窗体已加载）
                Thread connectThread = new Thread(() =>
                {
                    try
                    {
                        Thread.Sleep(500); // 等待窗体加载完成
                        bool connected = deviceManager.ConnectDevice(USB_VID, USB_PID);
                        
                        // 在UI线程更新状态
                        if (this.InvokeRequired)
                        {
                            // When InvokeRequired is true, the flag update and indicator refresh
                            // run on the UI thread and Invoke blocks this worker until they are
                            // done; the else branch does the same work directly when no
                            // marshalling is needed.
                            this.Invoke(new Action(() =>
                            {
                                // This startup path does not go through TryConnectDevice, so it
                                // sets only isDeviceConnected and never touches isConnecting.
                                lock (deviceLock)
                                {
                                    isDeviceConnected = connected;
                                }
                                UpdateStatusIndicator();
                                
                                if (connected)
                                {
                                    Debug.WriteLine("USB设备连接成功");
                                }
                                else
                                {
                                    Debug.WriteLine("USB设备未连接，配置将仅保存到本地");
                                }
                            }));
                        }
                        else
                        {
                            lock (deviceLock)
                            {
                                isDeviceConnected = connected;
                            }
                            UpdateStatusIndicator();
                            
                            if (connected)
                            {
                                Debug.WriteLine("USB设备连接成功");
                            }
                            else
                            {
                                Debug.WriteLine("USB设备未连接，配置将仅保存到本地");
                            }
                        }
                    }
                    catch (SEHException ex)
                    {
                        // Errors end the thread with only a log line; if the failure comes before
                        // the flag is set, isDeviceConnected keeps its initial false and the light
                        // stays red until a plug event connects the device.
                        Debug.WriteLine($"设备连接时发生系统异常（SEHException）: {ex.Message}");
                        // 不抛出异常，避免影响程序继续运行
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"设备连接时发生错误: {ex.Message}");
                        // 不抛出异常，避免影响程序继续运行
                    }
                });
                // A background thread does not keep the process alive, so closing the form while
                // ConnectDevice is still running does not wait for it to return.
                connectThread.IsBackground = true;
                connectThread.Start();
            }
            catch (Exception ex)
            {
                // This catch covers only creating the manager and starting the thread. If the
                // manager constructor throws, deviceManager stays null and every device method in
                // the form then returns early or skips its device step.
                Debug.WriteLine($"初始化设备管理器时发生错误: {ex.Message}");
                // 不抛出异常，允许程序继续运行
            }
        }
        
        /// <summary>
        /// 注册USB设备插拔通知
        /// </summary>
        private void RegisterDeviceNotification()
        {
            // Reading this.Handle makes WinForms create the window if it does not exist yet, and
            // the native registration needs that handle as its recipient. If the handle is still
            // zero, the work is attached to the Load event instead and this call returns.
            try
            {
                // 确保窗体句柄已创建
                if (this.Handle == IntPtr.Zero)
                {
                    // 窗体句柄未创建，延迟注册
                    Debug.WriteLine("窗体句柄未创建，延迟注册设备通知");
                    // The deferred registration runs when the form loads and has its own catch, so
                    // a failure there only leaves plug detection off.
                    this.Load += (s, e) =>
                    {
                        try
                        {
                            RegisterDeviceNotificationInternal();
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"延迟注册设备通知时发生错误: {ex.Message}");
                        }
                    };
                    return;
                }
                
                RegisterDeviceNotificationInternal();
            }
            catch (SEHException ex)
            {
                Debug.WriteLine($"注册设备通知时发生系统异常（SEHException）: {ex.Message}");
                // 不抛出异常，设备插拔检测功能可能不可用，但程序可以继续运行
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"注册设备通知时发生错误: {ex.Message}");
                // 不抛出异常，设备插拔检测功能可能不可用，但程序可以继续运行
            }
        }
        
        /// <summary>
        /// 内部方法：实际执行设备通知注册
        /// </summary>
        private void RegisterDeviceNotificationInternal()
        {
            // Starts as IntPtr.Zero so the finally block can tell whether unmanaged memory was
            // actually allocated before anything failed.
            IntPtr notificationFilter = IntPtr.Zero;
            
            try
            {
                // 获取HID设备接口GUID
                Guid hidGuid;
                // HidD_GetHidGuid returns the interface class GUID of HID devices; registering
                // with it limits the arrival and removal notices this window receives to that
                // interface class.
                USBMonitor.HidD_GetHidGuid(out hidGuid);
                
                // 创建设备广播接口结构
                DEV_BROADCAST_DEVICEINTERFACE devBroadcastInterface = new DEV_BROADCAST_DEVICEINTERFACE
                {
                    dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE)),
                    dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                    dbcc_reserved = 0,
                    dbcc_classguid = hidGuid,
                    dbcc_name = new char[1]
                };
                
                // 分配内存并转换结构到指针
                notificationFilter = Marshal.AllocHGlobal(devBroadcastInterface.dbcc_size);
                // StructureToPtr copies the struct, including its one-char array, into the buffer
                // sized by dbcc_size; false says the buffer holds no earlier structure that would
                // need freeing first.
                Marshal.StructureToPtr(devBroadcastInterface, notificationFilter, false);
                
                // 注册设备通知
                hDevNotify = RegisterDeviceNotification(this.Handle, notificationFilter, DEVICE_NOTIFY_WINDOW_HANDLE);
                // A zero handle means the call failed; GetLastWin32Error gives a meaningful code
                // because the import sets SetLastError = true. The form keeps working without plug
                // detection, and OnFormClosing skips unregistering because hDevNotify stays zero.
                if (hDevNotify == IntPtr.Zero)
                {
                    int lastError = Marshal.GetLastWin32Error();
                    Debug.WriteLine($"注册设备通知失败，错误代码: {lastError}");
                    // 不抛出异常，程序可以继续运行，只是设备插拔检测不可用
                }
                else
                {
                    Debug.WriteLine("设备通知注册成功");
                }
            }
            catch (SEHException ex)
            {
                Debug.WriteLine($"注册设备通知时发生系统异常（SEHException）: {ex.Message}");
                // 不抛出异常，设备插拔检测功能可能不可用，但程序可以继续运行
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"注册设备通知时发生错误: {ex.Message}");
                // 不抛出异常，设备插拔检测功能可能不可用，但程序可以继续运行
            }
            finally
            {
                // 确保释放内存
                if (notificationFilter != IntPtr.Zero)
                {
                    try
                    {
                        // The buffer is freed in finally on every path once the native call has
                        // returned, whether registration succeeded, failed or threw, so it is
                        // never kept after this method.
                        Marshal.FreeHGlobal(notificationFilter);
                    }
                    catch
                    {
                        // 忽略释放内存时的错误
                    }
                }
            }
        }
        
        /// <summary>
        /// 重写WndProc以处理Windows消息
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Device-change messages are inspected first, then every message, including this one,
            // still goes to base.WndProc so normal window processing is never skipped.
            if (m.Msg == WM_DEVICECHANGE)
            {
                HandleDeviceChange(m);
            }
            
            base.WndProc(ref m);
        }
        
        /// <summary>
        /// 处理设备变化消息
        /// </summary>
        private void HandleDeviceChange(Message m)
        {
            // Plug events are ignored before the manager exists and after OnFormClosing has set it
            // to null, so nothing reconnects while the form is closing.
            if (deviceManager == null)
                return;

                try
                {
                    // wParam holds the event code; only arrival and removal-complete are handled,
                    // and any other device-change code passes through without action.
                    int wParam = m.WParam.ToInt32();
                    
                    if (wParam == DBT_DEVICEARRIVAL)
                    {
                        // 设备插入事件
                        IntPtr pDevBroadcastHdr = m.LParam;
                        if (pDevBroadcastHdr != IntPtr.Zero)
                        {
                            // 获取DEV_BROADCAST_DEVICEINTERFACE结构
                            int size = 28; // dbcc_name前的字段（3个DWORD和一个GUID）在32位和64位上都是28字节
                            IntPtr pBroadcastInterface = new IntPtr(pDevBroadcastHdr.ToInt64() + size);
                            // PtrToStringUni reads UTF-16 characters from the name offset up to
                            // the first null, giving the device interface path that IsTargetDevice
                            // then searches for the VID and PID.
                            string devicePath = Marshal.PtrToStringUni(pBroadcastInterface);
                            
                            Debug.WriteLine($"检测到设备插入: {devicePath}");
                            
                            // 检查是否是目标设备
                            if (IsTargetDevice(devicePath))
                            {
                                // 延迟一下，确保设备完全初始化
                                Thread connectThread = new Thread(() =>
                                {
                                    // Connecting runs on its own thread because WndProc runs on
                                    // the UI thread, where sleeping or a slow connect would stall
                                    // message handling; TryConnectDevice marshals its own UI
                                    // updates back with Invoke.
                                    Thread.Sleep(300);
                                    TryConnectDevice();
                                });
                                connectThread.IsBackground = true;
                                connectThread.Start();
                            }
                        }
                    }
                    else if (wParam == DBT_DEVICEREMOVECOMPLETE)
                    {
                        // 设备拔出事件
                        IntPtr pDevBroadcastHdr = m.LParam;
                        if (pDevBroadcastHdr != IntPtr.Zero)
                        {
                            // Removal notices use the same 28-byte name offset and path parsing as
                            // arrival notices.
                            int size = 28;
                            IntPtr pBroadcastInterface = new IntPtr(pDevBroadcastHdr.ToInt64() + size);
                            string devicePath = Marshal.PtrToStringUni(pBroadcastInterface);
                            
                            Debug.WriteLine($"检测到设备拔出: {devicePath}");
                            
                            // 检查是否是目标设备
                            if (IsTargetDevice(devicePath))
                            {
                                // DisconnectDevice also runs on a worker thread, so the manager
                                // call is not made inside WndProc; its flag and indicator updates
                                // go back to the UI thread through Invoke.
                                Thread disconnectThread = new Thread(() =>
                                {
                                    DisconnectDevice();
                                });
                                disconnectThread.IsBackground = true;
                                disconnectThread.Start();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while reading the message or starting a thread is only logged;
                    // WndProc still passes the message to base.WndProc afterwards.
                    Debug.WriteLine($"处理设备插拔消息时发生错误: {ex.Message}");
                }
            }
        
        /// <summary>
        /// 检查设备路径是否是目标设备
        /// </summary>
        private bool IsTargetDevice(string devicePath)
        {
            // An empty or null path can never match, so notices without a readable name are
            // ignored.
            if (string.IsNullOrEmpty(devicePath))
                return false;
            
            // 检查路径中是否包含目标VID和PID
            string vidStr = $"VID_{USB_VID:X4}";
            // With the constants above the two search strings are VID_353F and PID_812B: the X4
            // format writes four uppercase hex digits with leading zeros.
            string pidStr = $"PID_{USB_PID:X4}";
            
            // The path is upper-cased before searching so a path written in lowercase letters
            // still matches; both strings must be present, anywhere in the path.
            return devicePath.ToUpper().Contains(vidStr) && devicePath.ToUpper().Contains(pidStr);
        }
        
        /// <summary>
        /// 尝试连接设备
        /// </summary>
        private void TryConnectDevice()
        {
            // Called from a worker thread after a matching arrival notice; with no manager there
            // is nothing to connect and the flags are left as they are.
            if (deviceManager == null)
                return;
            
            // 防止重复连接
            lock (deviceLock)
            {
                // Check and set happen under one lock so two threads cannot both pass: if two
                // matching arrival notices come close together, the second thread sees
                // isConnecting true and returns. It also returns when a connection is already
                // recorded.
                if (isConnecting || isDeviceConnected)
                    return;
                
                isConnecting = true;
            }
            
            try
            {
                // 先检查是否已经连接
                if (deviceManager.IsConnected())
                {
                    lock (deviceLock)
                    {
                        isDeviceConnected = true;
                        isConnecting = false;
                    }
                    Debug.WriteLine("设备已连接");
                    return;
                }
                
                // 尝试连接设备
                bool connected = deviceManager.ConnectDevice(USB_VID, USB_PID);
                
                // 更新状态（在UI线程）
                if (this.InvokeRequired)
                {
                    // The result and the cleared isConnecting are written in the same lock, so no
                    // thread ever sees the attempt finished but the result missing.
                    this.Invoke(new Action(() =>
                    {
                        lock (deviceLock)
                        {
                            isDeviceConnected = connected;
                            isConnecting = false;
                        }
                        UpdateStatusIndicator();
                        
                        if (connected)
                        {
                            Debug.WriteLine("设备自动连接成功");
                        }
                        else
                        {
                            Debug.WriteLine("设备自动连接失败（设备可能不是目标设备）");
                        }
                    }));
                }
                else
                {
                    lock (deviceLock)
                    {
                        isDeviceConnected = connected;
                        isConnecting = false;
                    }
                    UpdateStatusIndicator();
                    
                    if (connected)
                    {
                        Debug.WriteLine("设备自动连接成功");
                    }
                    else
                    {
                        Debug.WriteLine("设备自动连接失败（设备可能不是目标设备）");
                    }
                }
            }
            catch (SEHException ex)
            {
                Debug.WriteLine($"连接设备时发生系统异常（SEHException）: {ex.Message}");
                // Both catch blocks clear isConnecting so a later arrival notice can try again;
                // isDeviceConnected keeps its previous value.
                lock (deviceLock)
                {
                    isConnecting = false;
                }
                // 不抛出异常，避免影响程序继续运行
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"连接设备时发生错误: {ex.Message}");
                lock (deviceLock)
                {
                    isConnecting = false;
                }
            }
        }
        
        /// <summary>
        /// 断开设备连接
        /// </summary>
        private void DisconnectDevice()
        {
            if (deviceManager == null)
                return;
                
            try
            {
                // The manager is told first, then both flags are cleared on the UI thread and the
                // light turns red. If DisconnectDevice throws, the flags are left as they were and
                // the error is only logged.
                deviceManager.DisconnectDevice();
                
                // 更新状态（在UI线程）
                if (this.InvokeRequired)
                {
                    this.Invoke(new Action(() =>
                    {
                        lock (deviceLock)
                        {
                            isDeviceConnected = false;
                            isConnecting = false;
                        }
                        UpdateStatusIndicator();
                    }));
                }
                else
                {
                    lock (deviceLock)
                    {
                        isDeviceConnected = false;
                        isConnecting = false;
                    }
                    UpdateStatusIndicator();
                }
                
                Debug.WriteLine("设备已断开连接");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"断开设备连接时发生错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 加载保存的配置
        /// </summary>
        private void LoadSavedConfigs()
        {
            try
            {
                // Records are keyed by KeyIndex; each button with a matching record gets its
                // DisplayName replaced. Buttons without a record keep whatever DisplayName they
                // already had, so callers that need a full reset set DisplayName to Name before
                // calling this.
                var configs = ButtonKeyConfig.LoadAllConfigs();
                if (buttonImageManager != null)
                {
                    var buttons = buttonImageManager.GetAllButtons();
                    foreach (var kvp in buttons)
                    {
                        var button = kvp.Value;
                        // 通过KeyIndex匹配配置
                        if (configs.ContainsKey(button.KeyIndex))
                        {
                            var config = configs[button.KeyIndex];
                            button.DisplayName = config.DisplayName;
                        }
                    }
                }
            }
            catch (SEHException ex)
            {
                Debug.WriteLine($"加载保存的配置时发生系统异常（SEHException）: {ex.Message}");
                // 不抛出异常，读取配置失败不影响程序运行
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"加载保存的配置时发生错误: {ex.Message}");
                // 不抛出异常，读取配置失败不影响程序运行
            }
        }

        /// <summary>
        /// 加载按键图片
        /// </summary>
        private void LoadButtonImages()
        {
            try
            {
                // 尝试多个可能的路径
                // 1. exe所在目录下的 Images/btnimg
                // 2. 当前工作目录下的 Images/btnimg
                // 3. 直接使用 btnimg
                string[] possiblePaths = {
                    Path.Combine(Application.StartupPath, "Images", "btnimg"),
                    Path.Combine(Directory.GetCurrentDirectory(), "Images", "btnimg"),
                    Path.Combine(Application.StartupPath, "btnimg")
                };
                
                // The candidates are tried in order and the first existing folder wins; for
                // example, if the exe folder has no Images\btnimg but the working directory does,
                // the second path is used.
                imageDirectory = possiblePaths.FirstOrDefault(p => Directory.Exists(p));
                
                if (imageDirectory != null)
                {
                    try
                    {
                        buttonImageManager = new ButtonImageManager(imageDirectory);
                        baseImage = buttonImageManager.GetBaseImage();
                        
                        if (baseImage != null)
                        {
                            // The picture box gets its own copy because MouseMove, MouseLeave and
                            // OnFormClosing dispose whatever image it shows; baseImage itself
                            // stays untouched for later copies.
                            pictureBox.Image = new Bitmap(baseImage);
                            
                            var buttons = buttonImageManager.GetAllButtons();
                            Debug.WriteLine($"PELMEFEN_GamepadForm: 已加载背景图和 {buttons.Count} 个按键");
                        }
                        else
                        {
                            Debug.WriteLine($"PELMEFEN_GamepadForm: 未找到背景图 base.png");
                        }
                    }
                    catch (SEHException ex)
                    {
                        // This inner catch handles only SEHException; any other exception from
                        // creating the manager or reading its images goes to the outer catch,
                        // which shows a different message.
                        Debug.WriteLine($"创建 ButtonImageManager 时发生系统异常（SEHException）: {ex.Message}");
                        MessageBox.Show($"加载按键图片时发生系统异常: {ex.Message}\n\n请检查图片文件和配置文件是否完整。", 
                            "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    Debug.WriteLine($"PELMEFEN_GamepadForm: 未找到按键图片目录");
                }
            }
            catch (SEHException ex)
            {
                Debug.WriteLine($"加载按键图片时发生系统异常（SEHException）: {ex.Message}");
                MessageBox.Show($"加载按键图片时发生系统异常: {ex.Message}\n\n请检查图片文件是否完整。", 
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"PELMEFEN_GamepadForm: 加载失败: {ex.Message}");
                MessageBox.Show($"加载按键图片失败: {ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 在基准图片中查找点击的按键（768x614尺寸）
        /// </summary>
        private ButtonImageManager.ButtonInfo FindButtonAtPointCustom(Point basePoint)
        {
            // Returns the first button, in GetAllButtons enumeration order, whose non-transparent
            // pixel set contains the point, so where buttons overlap the earlier one wins. Without
            // a manager there is nothing to test and null is returned.
            if (buttonImageManager == null)
                return null;
            
            var buttons = buttonImageManager.GetAllButtons();
            
            // 遍历所有按键，检查点击点是否在某个按键的不透明像素上
            foreach (var kvp in buttons)
            {
                var button = kvp.Value;
                // Buttons lacking an image or a pixel set cannot be hit-tested and are skipped,
                // which also guarantees that any returned button has a non-null Image.
                if (button.Image == null || button.NonTransparentPixels == null)
                    continue;
                
                // 如果按键图片已经是 768x614，直接使用基准坐标
                Point localPoint;
                // Full-size images share the background's coordinates, so their pixels are tested
                // with the base point as it is; smaller images are tested in their own coordinates
                // by subtracting Offset. Example: a 100x80 image at Offset (300, 200) and point
                // (350, 240) give local (50, 40), inside the image, then looked up in the pixel
                // set.
                bool isFullSize = button.Image.Width == BASE_IMAGE_WIDTH && 
                                  button.Image.Height == BASE_IMAGE_HEIGHT;
                
                if (isFullSize)
                {
                    // 按键图片已经是 768x614，直接使用基准坐标
                    localPoint = basePoint;
                }
                else
                {
                    // 按键图片大小不同，需要转换为按键图片内的坐标
                    localPoint = new Point(
                        basePoint.X - button.Offset.X,
                        basePoint.Y - button.Offset.Y
                    );
                }
                
                // 检查是否在按键图片范围内
                if (localPoint.X >= 0 && localPoint.X < button.Image.Width &&
                    localPoint.Y >= 0 && localPoint.Y < button.Image.Height)
                {
                    // 使用像素级碰撞检测
                    if (button.NonTransparentPixels.Contains(localPoint))
                    {
                        return button;
                    }
                }
            }
            
            // null means the point lies on transparent area or outside every button; callers then
            // clear the hover or ignore the click.
            return null;
        }

        /// <summary>
        /// 鼠标移动事件 - 悬停效果
        /// </summary>
        private void PictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (buttonImageManager == null || baseImage == null)
                return;
            
            // 确保坐标在有效范围内
            // The picture box is the same size as the base image, so clamping only matters at the
            // edges: an X of 800 becomes 767 and a negative Y becomes 0.
            Point adjustedPoint = new Point(
                Math.Max(0, Math.Min(e.X, BASE_IMAGE_WIDTH - 1)),
                Math.Max(0, Math.Min(e.Y, BASE_IMAGE_HEIGHT - 1))
            );
            
            // 查找鼠标下的按键（使用像素级碰撞检测）
            var button = FindButtonAtPointCustom(adjustedPoint);
            
            // 如果悬停的按键改变了
            if (button != hoveredButton)
            {
                // Rebuilding only on a change keeps moves within one button, or across empty
                // background, from reallocating the bitmap on every mouse event.
                hoveredButton = button;
                
                // 重绘基准图，只叠加悬停的按键
                if (pictureBox.Image != null)
                {
                    // The old displayed bitmap is disposed before a fresh copy of baseImage
                    // replaces it, so only one displayed copy exists at a time; the highlight is
                    // then drawn by PictureBox_Paint after Invalidate.
                    pictureBox.Image.Dispose();
                }
                pictureBox.Image = new Bitmap(baseImage);
                
                // 在Paint事件中绘制悬停按键
                pictureBox.Invalidate();
            }
        }

        /// <summary>
        /// 鼠标离开事件
        /// </summary>
        private void PictureBox_MouseLeave(object sender, EventArgs e)
        {
            // Acts only when something was highlighted: it clears the hover and restores a plain
            // copy of the background so the overlay and label go away once the cursor leaves.
            if (hoveredButton != null)
            {
                hoveredButton = null;
                if (pictureBox.Image != null)
                {
                    pictureBox.Image.Dispose();
                }
                pictureBox.Image = new Bitmap(baseImage);
                pictureBox.Invalidate();
            }
        }

        /// <summary>
        /// 鼠标点击事件
        /// </summary>
        private void PictureBox_MouseClick(object sender, MouseEventArgs e)
        {
            if (buttonImageManager == null)
                return;
            
            if (baseImage == null)
                return;
            
            // 确保坐标在有效范围内
            Point adjustedPoint = new Point(
                Math.Max(0, Math.Min(e.X, BASE_IMAGE_WIDTH - 1)),
                Math.Max(0, Math.Min(e.Y, BASE_IMAGE_HEIGHT - 1))
            );
            
            // 查找点击的按键（使用像素级碰撞检测）
            var button = FindButtonAtPointCustom(adjustedPoint);
            // A click goes through the same clamp and pixel test as hovering, so clicking
            // transparent background does nothing.
            if (button != null)
            {
                // e.Button is passed on unchanged; OnButtonClicked acts only on the left button,
                // so right and middle clicks on a button have no effect.
                OnButtonClicked(button, e.Button);
            }
        }

        /// <summary>
        /// 按键点击事件
        /// </summary>
        protected virtual void OnButtonClicked(ButtonImageManager.ButtonInfo button, MouseButtons mouseButton)
        {
            // 鼠标左键点击
            if (mouseButton == MouseButtons.Left)
            {
                // 获取鼠标在pictureBox内的坐标
                Point pictureBoxPoint = pictureBox.PointToClient(Control.MousePosition);
                
                // The position is read again from the current cursor rather than from the click
                // event and clamped like the hover point; the ButtonClicked event is raised only
                // after the key list has been opened, and only for the left button.
                Point adjustedPoint = new Point(
                    Math.Max(0, Math.Min(pictureBoxPoint.X, BASE_IMAGE_WIDTH - 1)),
                    Math.Max(0, Math.Min(pictureBoxPoint.Y, BASE_IMAGE_HEIGHT - 1))
                );
                
                // 在控件位置显示下拉列表
                ShowKeySelectionComboBox(button, adjustedPoint);
                
                // 触发事件
                ButtonClicked?.Invoke(this, new ButtonClickEventArgs(button, mouseButton));
            }
        }
        
        /// <summary>
        /// 在按键位置显示键名选择下拉列表
        /// </summary>
        private void ShowKeySelectionComboBox(ButtonImageManager.ButtonInfo button, Point position)
        {
            // 计算下拉框位置和大小
            // 位置需要加上pictureBox在窗体中的偏移
            int left = pictureBox.Left + position.X;
            int top = pictureBox.Top + position.Y + 15; // 在按键下方一点
            int width = 200; // 固定宽度
            int height = 25; // 下拉框高度
            
            // 确保在窗体范围内（考虑pictureBox的位置）
            if (left + width > this.Width)
            {
                // Worked example with the picture box at (12, 49) and the fixed 808 x 714 form: a
                // click at (700, 500) gives left 712 and top 564; 712 + 200 > 808 so left becomes
                // 598, and 564 + 200 > 714 so top becomes 349, placing the list above the click.
                // The vertical test uses 200 rather than the 25 px box height.
                left = this.Width - width - 10;
            }
            if (top + 200 > this.Height) // 如果下方空间不够，显示在上方
            {
                top = pictureBox.Top + position.Y - 200;
            }
            
            // 确保不小于窗体左边界和上边界
            left = Math.Max(10, left);
            // These last clamps keep the list at least 10 px from the form's left and top edges
            // after any flip above.
            top = Math.Max(10, top);
            
            // 创建下拉框
            ComboBox comboBox = new ComboBox
            {
                Location = new Point(left, top),
                Size = new Size(width, height),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Microsoft YaHei", 9F)
            };
            
            // 获取所有键名
            List<string> allKeyNames = HidKeyCodes.GetAllKeyNames();
            
            // 添加"(未配置)"选项
            comboBox.Items.Add("(未配置)");
            
            // 添加所有键名到下拉框
            foreach (string keyName in allKeyNames)
            {
                // Index 0 is always the unconfigured entry, and key names follow in the order
                // GetAllKeyNames returns, so ApplyKeyConfig can recognise the unconfigured choice
                // by its text alone.
                comboBox.Items.Add(keyName);
            }
            
            // 设置当前选中项（根据按键当前配置）
            if (!string.IsNullOrEmpty(button.DisplayName) && button.DisplayName != button.Name)
            {
                // 尝试找到匹配的键名
                int index = comboBox.Items.IndexOf(button.DisplayName);
                // The current mapping is preselected only when DisplayName differs from the
                // button's own Name; a DisplayName equal to Name, or not found in the list, shows
                // index 0. IndexOf compares the stored text with each item, so a saved name must
                // match a list entry exactly.
                if (index >= 0)
                {
                    comboBox.SelectedIndex = index;
                }
                else
                {
                    // 如果找不到，默认选择"(未配置)"
                    comboBox.SelectedIndex = 0;
                }
            }
            else
            {
                // 默认选择"(未配置)"
                comboBox.SelectedIndex = 0;
            }
            
            // 选择改变事件
            comboBox.SelectedIndexChanged += (s, e) =>
            {
                // The handler is attached only after the initial SelectedIndex has been set, so
                // preselecting the current mapping does not write it again; only a selection the
                // user makes reaches ApplyKeyConfig.
                if (comboBox.SelectedItem != null)
                {
                    string selectedKeyName = comboBox.SelectedItem.ToString();
                    ApplyKeyConfig(button, selectedKeyName);
                }
            };
            
            // 失去焦点时移除下拉框
            comboBox.LostFocus += (s, e) =>
            {
                // Once removed, the box has no Parent, so whichever of this handler and the queued
                // DropDownClosed removal runs second finds Parent null and does nothing; the box
                // is removed and disposed once.
                if (comboBox.Parent != null)
                {
                    comboBox.Parent.Controls.Remove(comboBox);
                    comboBox.Dispose();
                }
            };
            
            // 下拉框关闭时也移除（作为备用）
            comboBox.DropDownClosed += (s, e) =>
            {
                // 延迟一下再移除，让SelectedIndexChanged事件先处理
                this.BeginInvoke(new Action(() =>
                {
                    // BeginInvoke queues the removal instead of running it inside the
                    // DropDownClosed handler, and the same Parent check keeps a box that LostFocus
                    // already removed from being disposed again.
                    if (comboBox.Parent != null)
                    {
                        comboBox.Parent.Controls.Remove(comboBox);
                        comboBox.Dispose();
                    }
                }));
            };
            
            // 添加到窗体
            this.Controls.Add(comboBox);
            // The box is added to the form itself rather than to the picture box, which is why the
            // picture box's Left and Top were added to its position. It is brought to the front,
            // focused so LostFocus can remove it later, and opened at once.
            comboBox.BringToFront();
            comboBox.Focus();
            comboBox.DroppedDown = true;
        }
        
        /// <summary>
        /// 鼠标点击按键事件
        /// </summary>
        public event EventHandler<ButtonClickEventArgs> ButtonClicked;

        /// <summary>
        /// 按键点击事件参数
        /// </summary>
        public class ButtonClickEventArgs : EventArgs
        {
            /// <summary>
            /// Immutable pair handed to ButtonClicked subscribers: the button that was hit and the
            /// mouse button used, which OnButtonClicked raises only for the left button.
            /// </summary>
            public ButtonImageManager.ButtonInfo Button { get; }
            public MouseButtons MouseButton { get; }

            public ButtonClickEventArgs(ButtonImageManager.ButtonInfo button, MouseButtons mouseButton)
            {
                Button = button;
                MouseButton = mouseButton;
            }
        }

        /// <summary>
        /// 绘制事件 - 鼠标悬停时高亮显示按键
        /// </summary>
        private void PictureBox_Paint(object sender, PaintEventArgs e)
        {
            // Without a background or button data there is nothing to highlight, and the picture
            // box shows only its image.
            if (baseImage == null || buttonImageManager == null)
                return;
            
            Graphics g = e.Graphics;
            
            // 在Paint事件中绘制悬停按键（基准图 + 悬停按键）
            // 获取当前鼠标位置（如果鼠标在pictureBox中）
            Point mousePos = pictureBox.PointToClient(Control.MousePosition);
            // PointToClient gives cursor coordinates relative to the picture box, so anything
            // negative or past its size means the cursor is outside and no overlay or label is
            // drawn.
            if (mousePos.X >= 0 && mousePos.X < pictureBox.Width && 
                mousePos.Y >= 0 && mousePos.Y < pictureBox.Height)
            {
                // 确保坐标在有效范围内
                Point adjustedPoint = new Point(
                    Math.Max(0, Math.Min(mousePos.X, BASE_IMAGE_WIDTH - 1)),
                    Math.Max(0, Math.Min(mousePos.Y, BASE_IMAGE_HEIGHT - 1))
                );
                
                // 重新查找当前鼠标位置的按键（确保状态一致）
                var currentButton = FindButtonAtPointCustom(adjustedPoint);
                
                // 如果悬停按键存在，叠加到基准图上
                if (hoveredButton != null && hoveredButton.Image != null)
                {
                    // 检查按键图片是否已经是 768x614
                    bool isFullSize = hoveredButton.Image.Width == BASE_IMAGE_WIDTH && 
                                     hoveredButton.Image.Height == BASE_IMAGE_HEIGHT;
                    
                    // The overlay uses hoveredButton as set by MouseMove, while the label uses
                    // currentButton found again here. A full-size image copies only its
                    // BoundingBox region to Offset at the same size, so nothing is scaled; a
                    // smaller image is drawn whole with its top-left at Offset.
                    if (isFullSize)
                    {
                        // 按键图片已经是 768x614，直接使用边界框进行绘制
                        Rectangle sourceRect = hoveredButton.BoundingBox;
                        Rectangle destRect = new Rectangle(
                            hoveredButton.Offset.X,
                            hoveredButton.Offset.Y,
                            hoveredButton.BoundingBox.Width,
                            hoveredButton.BoundingBox.Height
                        );
                        g.DrawImage(hoveredButton.Image, destRect, sourceRect, GraphicsUnit.Pixel);
                    }
                    else
                    {
                        // 按键图片大小不同，绘制整个按键图片到偏移位置
                        g.DrawImage(hoveredButton.Image, hoveredButton.Offset.X, hoveredButton.Offset.Y);
                    }
                }
                
                // 如果鼠标下有按键，在按键右侧显示其名称
                if (currentButton != null)
                {
                    // 计算按键右侧的位置
                    Point textPosition;
                    // currentButton.Image is non-null here because FindButtonAtPointCustom skips
                    // buttons without an image. The label starts at the button's right edge:
                    // Offset plus the bounding-box width for full-size images, or plus the image
                    // width otherwise; Offset (700, 100) with a 40 px box gives (740, 100).
                    bool isFullSize = currentButton.Image.Width == BASE_IMAGE_WIDTH && 
                                     currentButton.Image.Height == BASE_IMAGE_HEIGHT;
                    
                    if (isFullSize)
                    {
                        // 按键图片已经是 768x614，使用边界框右侧
                        textPosition = new Point(
                            currentButton.Offset.X + currentButton.BoundingBox.Width,
                            currentButton.Offset.Y
                        );
                    }
                    else
                    {
                        // 按键图片大小不同，使用按键图片宽度
                        textPosition = new Point(
                            currentButton.Offset.X + currentButton.Image.Width,
                            currentButton.Offset.Y
                        );
                    }
                    
                    // DisplayName为空时使用按键名称
                    string displayText = !string.IsNullOrEmpty(currentButton.DisplayName) 
                        ? currentButton.DisplayName 
                        : currentButton.Name;
                    
                    // 绘制配置名称文字
                    using (Font font = new Font("Microsoft YaHei", 12, FontStyle.Bold))
                    using (Brush brush = new SolidBrush(Color.Red)) // 红色文字
                    {
                        // 测量文字大小
                        SizeF textSize = g.MeasureString(displayText, font);
                        
                        // 检查文字是否会超出右边界（768），如果超出则调整到按键左侧
                        float textX = textPosition.X + 5; // 稍微向右偏移一点
                        float textY = textPosition.Y;
                        
                        // The label starts 5 px right of the button. If it would pass the right
                        // edge at 768, it moves to the left of the button and above it; if that
                        // puts it above the top, it drops to 5 px below the button's top. For a 60
                        // px label with the button's left edge at 700 and right edge at 740: 745 +
                        // 60 = 805 > 768, so X becomes 700 - 60 - 5 = 635.
                        if (textX + textSize.Width > BASE_IMAGE_WIDTH)
                        {
                            // 文字会超出右边界，调整到按键左侧（Offset.X是按键左边缘）
                            textX = currentButton.Offset.X - textSize.Width - 5;
                            textY = textPosition.Y - textSize.Height - 5; // 稍微向上偏移
                            
                            // 如果还是超出，调整到按键上方
                            if (textY < 0)
                            {
                                textY = textPosition.Y + 5;
                                textX = currentButton.Offset.X - textSize.Width - 5;
                            }
                        }
                        
                        // The font and brush are created on each paint and released by the using
                        // blocks, so repeated repaints during hovering do not hold graphics
                        // objects.
                        g.DrawString(displayText, font, brush, textX, textY);
                    }
                }
            }
        }
        
        /// <summary>
        /// 应用按键配置
        /// </summary>
        private void ApplyKeyConfig(ButtonImageManager.ButtonInfo button, string selectedKeyName)
        {
            try
            {
                // Choosing the unconfigured entry removes the mapping. The device step checks
                // deviceManager.IsConnected() directly instead of the isDeviceConnected flag, so
                // it follows the manager's own view of the connection.
                if (selectedKeyName == "(未配置)")
                {
                    // 清除配置
                    button.DisplayName = button.Name;
                    
                    // 先删除本地配置，确保删除操作完成
                    ButtonKeyConfig.DeleteConfig(button.KeyIndex);
                    
                    // 如果设备已连接，清除设备配置（设置为默认值，VALID=0表示清除）
                    if (deviceManager != null && deviceManager.IsConnected())
                    {
                        try
                        {
                            // The clear record differs from a mapping mainly in Valid 0 instead of
                            // 0xAA; it carries the button's KeyIndex as a byte, and the other
                            // fields use the same neutral values (turbo 0, macro group 255) as the
                            // other unmapped records in this form.
                            KeyConfigItem clearConfig = new KeyConfigItem
                            {
                                Valid = 0,  // 0=清除
                                KeyIndex = (byte)button.KeyIndex,
                                ConfigType = 1,  // 无效值，用于清除
                                TargetKeycode = 0,
                                MouseButton = 0,
                                TurboEnable = 0,
                                MacroGroup = 255
                            };
                            
                            string writeError;
                            // The bool result is not used here; failure is judged from writeError
                            // being non-empty and is only logged, because the local record has
                            // already been deleted.
                            deviceManager.WriteKeyConfig(clearConfig, out writeError);
                            
                            // 如果设备写入失败，记录错误但不中断流程（本地配置已删除）
                            if (!string.IsNullOrEmpty(writeError))
                            {
                                Debug.WriteLine($"清除设备配置失败: {writeError}");
                            }
                        }
                        catch (SEHException ex)
                        {
                            Debug.WriteLine($"清除设备配置时发生系统异常（SEHException）: {ex.Message}");
                            // 不抛出异常，设备写入失败不影响本地配置删除
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine($"清除设备配置时发生错误: {ex.Message}");
                        }
                    }
                    
                    // 保存配置到XML文件
                    if (buttonImageManager != null)
                    {
                        buttonImageManager.SavePositions();
                    }
                    
                    // Invalidate makes PictureBox_Paint redraw the label with the button's own
                    // name, and the return keeps the key-code path below from running.
                    pictureBox.Invalidate();
                    return;
                }
                
                // 获取键码
                byte? keyCode = HidKeyCodes.GetKeyCode(selectedKeyName);
                // A name the key table cannot resolve stops here with a message, before anything
                // is written to the device or saved, so the previous mapping and display name stay
                // in place.
                if (!keyCode.HasValue)
                {
                    MessageBox.Show($"无法获取键名 \"{selectedKeyName}\" 的键码", 
                        "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                
                // 判断是普通键还是鼠标键
                bool isMouseKey = HidKeyCodes.IsMouseKey(selectedKeyName);
                byte configType;
                byte mouseButton = 0;
                
                if (isMouseKey)
                {
                    // Mouse entries are recognised by name; the three mouse names map to mouse
                    // buttons 0, 1 and 2, and any other mouse key keeps 0.
                    // BtnReadDeviceConfigs_Click maps 0, 1 and 2 back to the same names.
                    configType = 7; // CMD_SET_KB_MOUSE_KEY
                    // 设置鼠标按键
                    if (selectedKeyName == "鼠标左键")
                        mouseButton = 0;
                    else if (selectedKeyName == "鼠标右键")
                        mouseButton = 1;
                    else if (selectedKeyName == "鼠标中键")
                        mouseButton = 2;
                }
                else
                {
                    configType = 1; // CMD_SET_KEYBOARD_KEY
                }
                
                // 创建KeyConfigItem
                KeyConfigItem config = new KeyConfigItem
                {
                    Valid = 0xAA,  // 使用0xAA表示完成控制（写入设备）
                    KeyIndex = (byte)button.KeyIndex,
                    ConfigType = configType,
                    TargetKeycode = keyCode.Value,
                    MouseButton = mouseButton,
                    TurboEnable = 0,
                    MacroGroup = 255
                };
                
                // 写入设备
                if (deviceManager != null && deviceManager.IsConnected())
                {
                    string deviceError;
                    // The device write is skipped entirely when the manager reports no connection;
                    // the mapping is then stored only locally and can be sent later by
                    // WriteAllConfigsToDevice.
                    bool writeSuccess = deviceManager.WriteKeyConfig(config, out deviceError);
                    
                    if (!writeSuccess)
                    {
                        // 写入设备失败，但仍保存到本地
                        MessageBox.Show($"写入设备失败: {deviceError}", 
                            "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        Debug.WriteLine($"按键 {button.Name} (KeyIndex={button.KeyIndex}) 配置已写入设备: {selectedKeyName}");
                    }
                }
                
                // 保存配置（无论设备是否成功写入都要保存，确保配置不丢失）
                // 使用KeyIndex作为索引，确保每个按键有唯一的配置
                ButtonKeyConfigData configData = new ButtonKeyConfigData
                {
                    KeyIndex = button.KeyIndex,
                    DisplayName = selectedKeyName,
                    KeyCode = keyCode.Value,
                    ConfigType = configType,
                    MouseButton = mouseButton,
                    TurboEnable = 0,
                    MacroGroup = 255
                };
                // The local record mirrors the device record field for field, so
                // WriteAllConfigsToDevice can later rebuild the same KeyConfigItem from it with
                // Valid 0xAA.
                ButtonKeyConfig.SaveConfig(configData);
                
                // 同时保存按键位置配置（按键位置配置和按键映射配置是绑定的）
                if (buttonImageManager != null)
                {
                    buttonImageManager.SavePositions();
                }
                
                // 更新按键显示名称
                button.DisplayName = selectedKeyName;
                // DisplayName changes only after both saves have returned, so if saving throws,
                // the catch reports it and the label keeps showing the old name.
                pictureBox.Invalidate();
                
                Debug.WriteLine($"按键 {button.Name} (KeyIndex={button.KeyIndex}) 配置已保存: DisplayName={selectedKeyName}, KeyCode=0x{keyCode.Value:X2}, ConfigType={configType}");
            }
            catch (Exception ex)
            {
                // Any exception from lookup, device write or saving ends here with a message box;
                // steps already done, such as a successful device write, are not undone.
                MessageBox.Show($"应用配置失败: {ex.Message}", 
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Debug.WriteLine($"应用配置失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 窗体关闭时释放资源
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try
            {
                // 反注册设备通知（在释放之前）
                if (hDevNotify != IntPtr.Zero)
                {
                    try
                    {
                        // Each cleanup step has its own try so one failure does not skip the rest.
                        // Plug notices are unregistered first, so no device-change message can
                        // start a connect while the manager is being shut down below.
                        if (this.Handle != IntPtr.Zero)
                        {
                            bool result = UnregisterDeviceNotification(hDevNotify);
                            if (!result)
                            {
                                int lastError = Marshal.GetLastWin32Error();
                                Debug.WriteLine($"取消注册设备通知失败，错误代码: {lastError}");
                            }
                        }
                    }
                    catch (SEHException ex)
                    {
                        Debug.WriteLine($"取消注册设备通知时发生系统异常（SEHException）: {ex.Message}");
                        // 不抛出异常，继续清理其他资源
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"取消注册设备通知时发生错误: {ex.Message}");
                    }
                    finally
                    {
                        // Zeroed in finally even when unregistering fails, so the handle is never
                        // passed to UnregisterDeviceNotification a second time.
                        hDevNotify = IntPtr.Zero;
                    }
                }
                
                // 断开设备连接
                if (deviceManager != null)
                {
                    try
                    {
                        deviceManager.DisconnectDevice();
                    }
                    catch (SEHException ex)
                    {
                        Debug.WriteLine($"断开设备连接时发生系统异常（SEHException）: {ex.Message}");
                        // 不抛出异常，继续清理其他资源
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"断开设备连接时发生错误: {ex.Message}");
                    }
                    finally
                    {
                        // With the manager set to null, HandleDeviceChange, TryConnectDevice and
                        // DisconnectDevice all return early from here on.
                        deviceManager = null;
                    }
                }

                // 释放PictureBox的Image资源
                if (pictureBox != null && pictureBox.Image != null)
                {
                    try
                    {
                        pictureBox.Image.Dispose();
                        // Clearing Image after disposing it keeps the picture box from painting a
                        // disposed bitmap during the rest of the close.
                        pictureBox.Image = null;
                    }
                    catch (SEHException ex)
                    {
                        Debug.WriteLine($"释放PictureBox图片时发生系统异常（SEHException）: {ex.Message}");
                        // 不抛出异常，继续清理其他资源
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"释放PictureBox图片时发生错误: {ex.Message}");
                    }
                }

                // 释放baseImage引用
                baseImage = null;
                
                // 先保存按键位置配置
                if (buttonImageManager != null)
                {
                    try
                    {
                        // Positions are saved while the manager still exists, just before it is
                        // disposed; afterwards buttonImageManager is null and the mouse and paint
                        // handlers return early.
                        buttonImageManager.SavePositions();
                    }
                    catch (SEHException ex)
                    {
                        Debug.WriteLine($"保存位置配置时发生系统异常（SEHException）: {ex.Message}");
                        // 不抛出异常，继续清理其他资源
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"保存位置配置时发生错误: {ex.Message}");
                    }
                }

                // 释放ButtonImageManager资源
                if (buttonImageManager != null)
                {
                    try
                    {
                        buttonImageManager.Dispose();
                    }
                    catch (SEHException ex)
                    {
                        Debug.WriteLine($"释放ButtonImageManager时发生系统异常（SEHException）: {ex.Message}");
                        // 不抛出异常，继续清理其他资源
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"释放ButtonImageManager时发生错误: {ex.Message}");
                    }
                    finally
                    {
                        buttonImageManager = null;
                    }
                }
            }
            catch (SEHException ex)
            {
                Debug.WriteLine($"OnFormClosing时发生系统异常（SEHException）: {ex.Message}");
                // 不抛出异常，确保窗体能正常关闭
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"OnFormClosing时发生错误: {ex.Message}");
            }
            finally
            {
                // Called from finally, so the FormClosing event is still raised whatever failed
                // during the cleanup above.
                base.OnFormClosing(e);
            }
        }

        /// <summary>
        /// 后台线程在UI线程上执行界面操作；线程结束前窗体可能已经关闭，此时不再更新界面
        /// </summary>
        private void InvokeIfOpen(Action action)
        {
            try
            {
                // Invoke blocks the worker until the action has run on the UI thread, so several
                // InvokeIfOpen calls from one worker run in the order made. The filter swallows
                // exceptions only when the form is disposed or has no handle; any other exception,
                // including one thrown by the action, reaches the caller.
                this.Invoke(new Action(() =>
                {
                    // 排队等待期间窗体可能已关闭，关闭后不再执行（否则弹出的消息框会留在已关闭的程序里）
                    if (!this.IsDisposed && this.IsHandleCreated)
                        action();
                }));
            }
            catch (Exception) when (this.IsDisposed || !this.IsHandleCreated)
            {
                // 窗体已关闭或句柄已销毁，没有界面可更新
            }
        }
        
        /// <summary>
        /// 清除所有配置按钮点击事件
        /// </summary>
        private void BtnClearAllConfigs_Click(object sender, EventArgs e)
        {
            try
            {
                // 确认对话框
                DialogResult result = MessageBox.Show(
                    "确定要清除所有配置吗？\n\n" +
                    "这将：\n" +
                    "1. 清除设备上的所有按键配置\n" +
                    "2. 清除本地XML配置文件中的所有配置\n\n" +
                    "此操作不可撤销！",
                    "确认清除所有配置",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                );
                
                if (result != DialogResult.Yes)
                {
                    return;
                }
                
                // 禁用按钮，防止重复操作
                btnClearAllConfigs.Enabled = false;
                // Both bulk buttons stay disabled until the worker's finally re-enables them
                // through InvokeIfOpen; the save and load buttons remain usable meanwhile.
                btnReadDeviceConfigs.Enabled = false;
                
                // 在后台线程执行清除操作
                Thread clearThread = new Thread(() =>
                {
                    try
                    {
                        // 1. 清除设备配置
                        string errorMsg = string.Empty;
                        // success stays false when there is no manager or no connection; the final
                        // message combines it with isDeviceConnected to choose what to report.
                        bool success = false;
                        
                        if (deviceManager != null)
                        {
                            // The lock is held for the whole ClearAllConfigs call, so a
                            // TryConnectDevice or another device operation waiting on deviceLock
                            // waits until the clear has finished.
                            lock (deviceLock)
                            {
                                if (isDeviceConnected)
                                {
                                    success = deviceManager.ClearAllConfigs(out errorMsg);
                                    if (!success)
                                    {
                                        // BeginInvoke posts the error without waiting, so the
                                        // worker does not block on the UI while holding the lock
                                        // and goes on to reset the local data.
                                        this.BeginInvoke(new Action(() =>
                                        {
                                            MessageBox.Show($"清除设备配置失败：{errorMsg}", 
                                                "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                        }));
                                    }
                                }
                                else
                                {
                                    Debug.WriteLine("设备未连接，只清除本地配置");
                                }
                            }
                        }
                        
                        // 2. 清除本地配置（即使设备清除失败，也要清除本地配置）
                        try
                        {
                            if (buttonImageManager != null)
                            {
                                var buttons = buttonImageManager.GetAllButtons();
                                foreach (var kvp in buttons)
                                {
                                    var button = kvp.Value;
                                    // 清除配置（使用默认值）
                                    var configData = new ButtonKeyConfigData
                                    {
                                        KeyIndex = button.KeyIndex,
                                        DisplayName = button.Name, // 使用按键名称作为默认显示名称
                                        KeyCode = 0,
                                        ConfigType = 0,
                                        MouseButton = 0,
                                        TurboEnable = 0,
                                        MacroGroup = 255
                                    };
                                    // Each button gets an explicit record with ConfigType 0 and
                                    // its own Name instead of a deletion; WriteAllConfigsToDevice
                                    // treats ConfigType 0 like a missing record and clears that
                                    // key on the device.
                                    ButtonKeyConfig.SaveConfig(configData);
                                    
                                    // 更新按键显示名称
                                    button.DisplayName = button.Name;
                                }
                                
                                // 保存到XML文件
                                buttonImageManager.SavePositions();
                            }
                            
                            // 在UI线程更新显示
                            InvokeIfOpen(() =>
                            {
                                // LoadSavedConfigs re-reads the records just written, which now
                                // hold each button's own Name, and Invalidate redraws the labels.
                                LoadSavedConfigs();
                                pictureBox.Invalidate();
                            });
                            
                            // 显示完成消息
                            InvokeIfOpen(() =>
                            {
                                // isDeviceConnected is read when this runs, not when the clear
                                // ran. Connected with success reports full success, not connected
                                // reports a local-only clear, and connected with a failed clear
                                // reports partial success with errorMsg, after the error box
                                // already posted above.
                                if (isDeviceConnected && success)
                                {
                                    MessageBox.Show("所有配置已成功清除！\n\n设备配置和本地配置都已清除。", 
                                        "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else if (!isDeviceConnected)
                                {
                                    MessageBox.Show("本地配置已清除！\n\n注意：设备未连接，设备配置未清除。", 
                                        "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else
                                {
                                    MessageBox.Show($"本地配置已清除，但设备配置清除失败：{errorMsg}", 
                                        "部分成功", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            InvokeIfOpen(() =>
                            {
                                MessageBox.Show($"清除本地配置时发生错误：{ex.Message}", 
                                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        InvokeIfOpen(() =>
                        {
                            MessageBox.Show($"清除配置时发生错误：{ex.Message}", 
                                "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                    finally
                    {
                        // 在UI线程恢复按钮状态
                        InvokeIfOpen(() =>
                        {
                            // Runs after success or failure alike, so the buttons come back even
                            // when clearing threw; InvokeIfOpen skips it when the form has closed
                            // meanwhile.
                            btnClearAllConfigs.Enabled = true;
                            btnReadDeviceConfigs.Enabled = true;
                        });
                    }
                });
                clearThread.IsBackground = true;
                clearThread.Start();
            }
            catch (Exception ex)
            {
                // Reached only if the dialog or starting the thread throws; the buttons are
                // re-enabled here because no worker exists to do it.
                MessageBox.Show($"启动清除配置操作时发生错误：{ex.Message}", 
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnClearAllConfigs.Enabled = true;
                btnReadDeviceConfigs.Enabled = true;
            }
        }
        
        /// <summary>
        /// 读取板载配置按钮点击事件
        /// </summary>
        private void BtnReadDeviceConfigs_Click(object sender, EventArgs e)
        {
            try
            {
                // 检查设备是否已连接
                lock (deviceLock)
                {
                    // Checked before asking for confirmation so an unconnected device gets a
                    // warning instead of the dialog; the worker checks again because the device
                    // can be unplugged while the dialog is open.
                    if (!isDeviceConnected)
                    {
                        MessageBox.Show("设备未连接，无法读取板载配置。\n\n请先连接设备。", 
                            "设备未连接", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                
                // 确认对话框
                DialogResult result = MessageBox.Show(
                    "确定要从设备读取所有配置吗？\n\n" +
                    "这将：\n" +
                    "1. 从设备读取所有按键配置\n" +
                    "2. 更新本地XML配置文件\n" +
                    "3. 覆盖当前本地配置\n\n" +
                    "此操作不可撤销！",
                    "确认读取板载配置",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question
                );
                
                if (result != DialogResult.Yes)
                {
                    return;
                }
                
                // 禁用按钮，防止重复操作
                btnClearAllConfigs.Enabled = false;
                btnReadDeviceConfigs.Enabled = false;
                
                // 在后台线程执行读取操作
                Thread readThread = new Thread(() =>
                {
                    try
                    {
                        // 1. 从设备读取配置
                        string errorMsg = string.Empty;
                        Dictionary<byte, KeyConfigItem> deviceConfigs = null;
                        
                        if (deviceManager != null)
                        {
                            lock (deviceLock)
                            {
                                if (isDeviceConnected)
                                {
                                    // ReadAllConfigs runs while holding deviceLock. A null or
                                    // empty result ends the operation: with an error text it shows
                                    // that error, otherwise a notice that nothing is configured;
                                    // the return inside the lock still runs the finally that
                                    // re-enables the buttons.
                                    deviceConfigs = deviceManager.ReadAllConfigs(out errorMsg);
                                    if (deviceConfigs == null || deviceConfigs.Count == 0)
                                    {
                                        if (!string.IsNullOrEmpty(errorMsg))
                                        {
                                            this.BeginInvoke(new Action(() =>
                                            {
                                                MessageBox.Show($"读取设备配置失败：{errorMsg}", 
                                                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                            }));
                                        }
                                        else
                                        {
                                            this.BeginInvoke(new Action(() =>
                                            {
                                                MessageBox.Show("设备上没有配置任何按键，或读取失败。", 
                                                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                            }));
                                        }
                                        return;
                                    }
                                }
                                else
                                {
                                    // The device went away between the first check and this one;
                                    // nothing local is touched and the finally still re-enables
                                    // the buttons.
                                    this.BeginInvoke(new Action(() =>
                                    {
                                        MessageBox.Show("设备已断开连接，无法读取配置。", 
                                            "设备未连接", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    }));
                                    return;
                                }
                            }
                        }
                        
                        // 2. 更新本地配置
                        try
                        {
                            // Without a manager, deviceConfigs stays null, so this whole block is
                            // skipped and nothing changes and no message appears.
                            if (deviceConfigs != null && deviceConfigs.Count > 0)
                            {
                                // 先清除所有本地配置
                                if (buttonImageManager != null)
                                {
                                    // Every local record is deleted first, so keys the device does
                                    // not report end up with no record at all instead of an
                                    // outdated one, and their labels fall back to the button name.
                                    var buttons = buttonImageManager.GetAllButtons();
                                    foreach (var kvp in buttons)
                                    {
                                        var button = kvp.Value;
                                        // 删除配置，确保设备配置完全覆盖本地配置
                                        ButtonKeyConfig.DeleteConfig(button.KeyIndex);
                                        // 设备未报告的按键恢复为按键名称，设备报告的按键在后续 LoadSavedConfigs() 中更新
                                        button.DisplayName = button.Name;
                                    }
                                }
                                
                                // 使用设备配置覆盖本地配置
                                foreach (var kvp in deviceConfigs)
                                {
                                    // Each device entry becomes a local record under its
                                    // dictionary key. ConfigType 1 looks up a key name by keycode,
                                    // ConfigType 7 maps mouse buttons 0, 1 and 2 to the three
                                    // mouse names, and any other type keeps the default; key 5
                                    // with ConfigType 3 is saved as Key5.
                                    byte keyIndex = kvp.Key;
                                    KeyConfigItem config = kvp.Value;
                                    
                                    // 创建ButtonKeyConfigData
                                    var configData = new ButtonKeyConfigData
                                    {
                                        KeyIndex = keyIndex,
                                        DisplayName = $"Key{keyIndex}", // 默认显示名称，稍后会根据keyCode更新
                                        KeyCode = config.TargetKeycode,
                                        ConfigType = config.ConfigType,
                                        MouseButton = config.MouseButton,
                                        TurboEnable = config.TurboEnable,
                                        MacroGroup = config.MacroGroup
                                    };
                                    
                                    // 根据ConfigType和TargetKeycode确定显示名称
                                    if (config.ConfigType == 1) // 普通键
                                    {
                                        // 尝试从HidKeyCodes获取键名
                                        var allKeyNames = HidKeyCodes.GetAllKeyNames();
                                        // The name is looked up by its keycode, so a keycode no
                                        // name has keeps the "Key{n}" default name.
                                        string keyName = allKeyNames?.FirstOrDefault(n => !HidKeyCodes.IsMouseKey(n) && HidKeyCodes.GetKeyCode(n) == config.TargetKeycode);
                                        if (keyName != null)
                                        {
                                            configData.DisplayName = keyName;
                                        }
                                    }
                                    else if (config.ConfigType == 7) // 鼠标键（ApplyKeyConfig写入的CMD_SET_KB_MOUSE_KEY）
                                    {
                                        if (config.MouseButton == 0)
                                            configData.DisplayName = "鼠标左键";
                                        else if (config.MouseButton == 1)
                                            configData.DisplayName = "鼠标右键";
                                        else if (config.MouseButton == 2)
                                            configData.DisplayName = "鼠标中键";
                                    }
                                    
                                    // 保存配置
                                    ButtonKeyConfig.SaveConfig(configData);
                                }
                                
                                // 保存到XML文件
                                if (buttonImageManager != null)
                                {
                                    buttonImageManager.SavePositions();
                                }
                                
                                // 在UI线程更新显示
                                InvokeIfOpen(() =>
                                {
                                    // LoadSavedConfigs copies the new display names onto the
                                    // buttons; buttons reset above and not reported by the device
                                    // keep their own Name.
                                    LoadSavedConfigs();
                                    pictureBox.Invalidate();
                                });
                                
                                // 显示结果
                                InvokeIfOpen(() =>
                                {
                                    // The count is the number of entries the device reported, not
                                    // the number of on-screen buttons whose mapping changed.
                                    MessageBox.Show($"成功从设备读取 {deviceConfigs.Count} 个按键配置！\n\n配置已更新到本地XML文件。", 
                                        "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            InvokeIfOpen(() =>
                            {
                                MessageBox.Show($"更新本地配置时发生错误：{ex.Message}", 
                                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        InvokeIfOpen(() =>
                        {
                            MessageBox.Show($"读取配置时发生错误：{ex.Message}", 
                                "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                    finally
                    {
                        // 在UI线程恢复按钮状态
                        InvokeIfOpen(() =>
                        {
                            btnClearAllConfigs.Enabled = true;
                            btnReadDeviceConfigs.Enabled = true;
                        });
                    }
                });
                readThread.IsBackground = true;
                readThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"启动读取配置操作时发生错误：{ex.Message}", 
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnClearAllConfigs.Enabled = true;
                btnReadDeviceConfigs.Enabled = true;
            }
        }
        
        /// <summary>
        /// 状态指示灯绘制事件
        /// </summary>
        private void StatusIndicator_Paint(object sender, PaintEventArgs e)
        {
            // Paints the light from isDeviceConnected read under deviceLock: green when connected,
            // red otherwise. UpdateStatusIndicator only invalidates the panel; the colour is
            // decided here.
            Panel panel = sender as Panel;
            if (panel == null) return;
            
            // Clearing with the panel's own colour first removes the previous circle, so switching
            // from green to red leaves no trace of the old colour.
            e.Graphics.Clear(panel.BackColor);
            
            Color ledColor = Color.Red; // 默认红色（未连接）
            
            lock (deviceLock)
            {
                if (isDeviceConnected)
                {
                    ledColor = Color.Green; // 连接成功时变绿
                }
            }
            
            // 绘制LED指示灯（画一个圆形）
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush brush = new SolidBrush(ledColor))
            {
                // The circle is inset 2 px on each side; for the 20 x 20 panel it is a 16 x 16
                // ellipse at (2, 2).
                e.Graphics.FillEllipse(brush, 2, 2, panel.Width - 4, panel.Height - 4);
            }
            
            // 绘制高光效果
            using (SolidBrush highlightBrush = new SolidBrush(Color.FromArgb(100, Color.White)))
            {
                // The highlight is a translucent white ellipse in the upper-left quarter: for the
                // 20 x 20 panel, (20 - 8) / 2 gives a 6 x 6 ellipse at (4, 4).
                e.Graphics.FillEllipse(highlightBrush, 4, 4, (panel.Width - 8) / 2, (panel.Height - 8) / 2);
            }
        }
        
        /// <summary>
        /// 更新状态指示灯
        /// </summary>
        private void UpdateStatusIndicator()
        {
            // When called from a worker thread, Invoke runs the Invalidate on the UI thread and
            // waits for it; with no indicator yet, nothing happens.
            if (statusIndicator != null && statusIndicator.InvokeRequired)
            {
                statusIndicator.Invoke(new Action(() => statusIndicator.Invalidate()));
            }
            else if (statusIndicator != null)
            {
                statusIndicator.Invalidate();
            }
        }
        
        /// <summary>
        /// 获取配置文件夹路径
        /// </summary>
        private string GetConfigFolderPath()
        {
            // The folder sits beside the executable and is created on first use, so callers can
            // build file paths in it without checking that it exists.
            string configFolder = Path.Combine(Application.StartupPath, "config");
            if (!Directory.Exists(configFolder))
            {
                Directory.CreateDirectory(configFolder);
            }
            return configFolder;
        }
        
        /// <summary>
        /// 加载配置文件列表到下拉框
        /// </summary>
        private void LoadConfigList()
        {
            try
            {
                // The list is rebuilt from scratch each time, one entry per XML file name without
                // its extension, so race.xml appears as race; SaveConfigToFile calls this again so
                // a new file shows up at once.
                comboConfigList.Items.Clear();
                string configFolder = GetConfigFolderPath();
                
                if (Directory.Exists(configFolder))
                {
                    string[] configFiles = Directory.GetFiles(configFolder, "*.xml");
                    foreach (string file in configFiles)
                    {
                        string configName = Path.GetFileNameWithoutExtension(file);
                        comboConfigList.Items.Add(configName);
                    }
                }
                
                Debug.WriteLine($"加载了 {comboConfigList.Items.Count} 个配置文件");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"加载配置文件列表失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 保存当前配置到文件按钮点击事件
        /// </summary>
        private void BtnSaveConfig_Click(object sender, EventArgs e)
        {
            try
            {
                // 创建输入对话框
                using (Form inputForm = new Form
                {
                    Text = "保存配置",
                    Size = new Size(400, 120),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false
                })
                {
                    // The name prompt is built in code, and the using block disposes it with its
                    // controls once ShowDialog returns.
                    Label lblPrompt = new Label
                    {
                        Text = "配置名称:",
                        Location = new Point(10, 15),
                        Size = new Size(80, 20)
                    };
                    
                    TextBox txtConfigName = new TextBox
                    {
                        Location = new Point(90, 12),
                        Size = new Size(280, 20)
                    };
                    
                    Button btnOK = new Button
                    {
                        Text = "确定",
                        DialogResult = DialogResult.OK,
                        Location = new Point(200, 45),
                        Size = new Size(75, 25)
                    };
                    
                    Button btnCancel = new Button
                    {
                        Text = "取消",
                        DialogResult = DialogResult.Cancel,
                        Location = new Point(285, 45),
                        Size = new Size(75, 25)
                    };
                    
                    inputForm.Controls.Add(lblPrompt);
                    inputForm.Controls.Add(txtConfigName);
                    inputForm.Controls.Add(btnOK);
                    inputForm.Controls.Add(btnCancel);
                    // AcceptButton and CancelButton let Enter and Esc close the dialog; the
                    // buttons' DialogResult values decide what ShowDialog returns.
                    inputForm.AcceptButton = btnOK;
                    inputForm.CancelButton = btnCancel;
                    
                    // 显示对话框
                    if (inputForm.ShowDialog(this) == DialogResult.OK)
                    {
                        // Surrounding spaces are trimmed, so a name made only of spaces is
                        // rejected as empty.
                        string configName = txtConfigName.Text.Trim();
                        if (string.IsNullOrEmpty(configName))
                        {
                            MessageBox.Show("配置名称不能为空！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        
                        // 验证文件名合法性
                        char[] invalidChars = Path.GetInvalidFileNameChars();
                        // Characters not allowed in file names are rejected before the name
                        // becomes config\<name>.xml; an existing file with the same name is later
                        // overwritten without asking.
                        if (configName.IndexOfAny(invalidChars) >= 0)
                        {
                            MessageBox.Show("配置名称包含非法字符！", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        
                        SaveConfigToFile(configName);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存配置时发生错误：{ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 保存配置到文件
        /// </summary>
        private void SaveConfigToFile(string configName)
        {
            try
            {
                // 1. 读取按键映射配置（ButtonKeyConfig.xml）
                var keyConfigs = ButtonKeyConfig.LoadAllConfigs();
                
                // 2. 读取按键位置配置（button_positions.xml）
                ButtonPositionConfig.ConfigData positionConfigData = new ButtonPositionConfig.ConfigData();
                
                // Only buttons currently on screen are written, one entry each; key records whose
                // KeyIndex has no button are left out of the file.
                if (buttonImageManager != null)
                {
                    var buttons = buttonImageManager.GetAllButtons();
                    
                    foreach (var kvp in buttons)
                    {
                        var button = kvp.Value;
                        
                        // 创建位置配置项
                        var positionData = new ButtonPositionConfig.ButtonPositionData
                        {
                            ButtonName = button.Name,
                            KeyIndex = button.KeyIndex,
                            OffsetX = 0,  // 不再永久保存，每次加载时计算
                            OffsetY = 0,
                            BoundingBoxX = 0,
                            BoundingBoxY = 0,
                            BoundingBoxWidth = 0,
                            BoundingBoxHeight = 0,
                            NonTransparentPixels = "",  // 不再永久保存，每次加载时计算
                            DisplayName = button.Name,  // 默认值
                            KeyCode = 0,  // 默认值
                            ConfigType = 0,  // 默认值
                            MouseButton = 0,  // 默认值
                            TurboEnable = 0,  // 默认值
                            MacroGroup = 255  // 默认值
                        };
                        
                        // 合并按键映射配置（ButtonKeyConfig.xml）
                        // 这是关键：按键位置配置和按键映射配置是绑定的
                        if (keyConfigs.ContainsKey(button.KeyIndex))
                        {
                            // Mapping fields are copied from the key record when one exists for
                            // the button's KeyIndex; otherwise the defaults above mark the button
                            // as unmapped with ConfigType 0.
                            var keyConfig = keyConfigs[button.KeyIndex];
                            positionData.DisplayName = keyConfig.DisplayName;
                            positionData.KeyCode = keyConfig.KeyCode;
                            positionData.ConfigType = keyConfig.ConfigType;
                            positionData.MouseButton = keyConfig.MouseButton;
                            positionData.TurboEnable = keyConfig.TurboEnable;
                            positionData.MacroGroup = keyConfig.MacroGroup;
                        }
                        
                        positionConfigData.ButtonPositions.Add(positionData);
                    }
                }
                
                // 获取配置文件夹
                string configFolder = GetConfigFolderPath();
                string configFilePath = Path.Combine(configFolder, configName + ".xml");
                
                // 序列化并保存
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ButtonPositionConfig.ConfigData));
                // FileMode.Create truncates an existing file of the same name, so saving under an
                // existing name replaces it completely.
                using (FileStream fs = new FileStream(configFilePath, FileMode.Create))
                {
                    serializer.Serialize(fs, positionConfigData);
                }
                
                MessageBox.Show($"配置已保存到：\n{configFilePath}", "保存成功", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                // 重新加载配置文件列表
                LoadConfigList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存配置失败：{ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 加载配置文件并写入设备按钮点击事件
        /// </summary>
        private void BtnLoadConfig_Click(object sender, EventArgs e)
        {
            try
            {
                if (comboConfigList.SelectedItem == null)
                {
                    MessageBox.Show("请先选择一个配置文件！", "提示", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                string configName = comboConfigList.SelectedItem.ToString();
                
                DialogResult result = MessageBox.Show(
                    $"确定要加载配置 \"{configName}\" 并写入设备吗？\n\n这将覆盖当前配置和设备上的配置。", 
                    "确认加载配置", 
                    MessageBoxButtons.YesNo, 
                    MessageBoxIcon.Question);
                
                if (result != DialogResult.Yes)
                {
                    return;
                }
                
                // 禁用按钮，防止重复操作
                btnLoadConfig.Enabled = false;
                // Only the load and save buttons are disabled here; the clear button stays enabled
                // while a load runs.
                btnSaveConfig.Enabled = false;
                
                // 在后台线程执行操作
                Thread loadThread = new Thread(() =>
                {
                    try
                    {
                        // 1. 先清除设备上的所有现有配置
                        lock (deviceLock)
                        {
                            // The device is cleared first under deviceLock when connected; a
                            // failed clear is only logged and the load continues. Without a
                            // connection this step is skipped.
                            if (isDeviceConnected && deviceManager != null)
                            {
                                string clearError;
                                bool clearSuccess = deviceManager.ClearAllConfigs(out clearError);
                                if (!clearSuccess)
                                {
                                    Debug.WriteLine($"清除设备配置失败：{clearError}");
                                    // 不中断流程，继续加载配置文件
                                }
                                else
                                {
                                    Debug.WriteLine("设备配置已清除");
                                }
                            }
                        }
                        
                        // 2. 加载配置文件并覆盖到 button_positions.xml
                        LoadConfigFromFileAndOverwrite(configName);
                        
                        // 重新加载配置
                        InvokeIfOpen(() =>
                        {
                            // The worker runs, in order: clear device, rewrite
                            // button_positions.xml, reload names on the UI thread, then write
                            // every key. WriteAllConfigsToDevice throws when the device is not
                            // connected, so the catch then shows an error although the local file
                            // has already been rewritten.
                            LoadSavedConfigs();
                        });
                        
                        // 3. 写入设备
                        WriteAllConfigsToDevice();
                        
                        InvokeIfOpen(() =>
                        {
                            // Reached whenever no step threw; individual key write failures inside
                            // WriteAllConfigsToDevice are only logged and still lead to this
                            // success message.
                            MessageBox.Show($"配置 \"{configName}\" 已成功加载并写入设备！\n\n配置文件已覆盖默认配置。", 
                                "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            pictureBox.Invalidate();
                        });
                    }
                    catch (Exception ex)
                    {
                        InvokeIfOpen(() =>
                        {
                            MessageBox.Show($"加载配置时发生错误：{ex.Message}", 
                                "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                    finally
                    {
                        // 恢复按钮状态
                        InvokeIfOpen(() =>
                        {
                            btnLoadConfig.Enabled = true;
                            btnSaveConfig.Enabled = true;
                        });
                    }
                });
                loadThread.IsBackground = true;
                loadThread.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载配置时发生错误：{ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                btnLoadConfig.Enabled = true;
                btnSaveConfig.Enabled = true;
            }
        }
        
        /// <summary>
        /// 从配置文件加载配置并覆盖到 button_positions.xml
        /// 按照键码序号（KeyIndex）加载，配置文件更新后覆盖默认配置
        /// </summary>
        private void LoadConfigFromFileAndOverwrite(string configName)
        {
            try
            {
                string configFolder = GetConfigFolderPath();
                string configFilePath = Path.Combine(configFolder, configName + ".xml");
                
                // A missing file throws FileNotFoundException; the catch at the end logs and
                // rethrows it, so BtnLoadConfig_Click shows it to the user.
                if (!File.Exists(configFilePath))
                {
                    throw new FileNotFoundException($"配置文件不存在：{configFilePath}");
                }
                
                // 读取配置文件（按照键码序号）
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ButtonPositionConfig.ConfigData));
                ButtonPositionConfig.ConfigData configData;
                // The reader rejects documents that contain a DTD and resolves no external
                // resources while the file is deserialized.
                using (FileStream fs = new FileStream(configFilePath, FileMode.Open))
                using (XmlReader reader = XmlReader.Create(fs, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    configData = (ButtonPositionConfig.ConfigData)serializer.Deserialize(reader);
                }
                
                // 创建按键索引到配置的映射（按照键码序号 KeyIndex）
                Dictionary<int, ButtonPositionConfig.ButtonPositionData> configDict = new Dictionary<int, ButtonPositionConfig.ButtonPositionData>();
                // Entries are indexed by KeyIndex; if the file holds two entries with the same
                // KeyIndex, the later one wins. Null entries or a missing list leave the map
                // empty, which leaves every button unmapped.
                if (configData != null && configData.ButtonPositions != null)
                {
                    foreach (var posData in configData.ButtonPositions)
                    {
                        if (posData != null)
                        {
                            // 按照键码序号（KeyIndex）存储配置
                            configDict[posData.KeyIndex] = posData;
                        }
                    }
                }
                
                // 更新按键位置和配置（按照键码序号 KeyIndex）
                // 这是关键：先更新按键显示名称，然后再保存
                if (buttonImageManager != null)
                {
                    // Geometry comes from the buttons as they are loaded now, not from the file,
                    // so only the mapping fields of the file are used; files written by
                    // SaveConfigToFile hold zeros in the geometry fields anyway.
                    Dictionary<string, Point> positions = new Dictionary<string, Point>();
                    Dictionary<string, Rectangle> boundingBoxes = new Dictionary<string, Rectangle>();
                    Dictionary<string, HashSet<Point>> nonTransparentPixels = new Dictionary<string, HashSet<Point>>();
                    Dictionary<string, int> keyIndexes = new Dictionary<string, int>();
                    Dictionary<int, ButtonKeyConfigData> keyConfigs = new Dictionary<int, ButtonKeyConfigData>();
                    
                    // 收集所有按键的位置信息，并按照键码序号更新 DisplayName
                    var buttons = buttonImageManager.GetAllButtons();
                    foreach (var kvp in buttons)
                    {
                        var button = kvp.Value;
                        positions[button.Name] = button.Offset;
                        boundingBoxes[button.Name] = button.BoundingBox;
                        nonTransparentPixels[button.Name] = button.NonTransparentPixels;
                        keyIndexes[button.Name] = button.KeyIndex;
                        
                        // 按照键码序号更新 DisplayName
                        if (configDict.ContainsKey(button.KeyIndex))
                        {
                            var posData = configDict[button.KeyIndex];
                            // ConfigType > 0 时使用配置文件中的映射和显示名称
                            if (posData.ConfigType > 0)
                            {
                                // ConfigType above 0 marks a mapped key, whose fields are narrowed
                                // to byte for ButtonKeyConfigData. With 0 or no entry the button
                                // shows its own name and gets no key record, which
                                // SaveButtonPositionsDirectly turns into the unmapped defaults.
                                keyConfigs[button.KeyIndex] = new ButtonKeyConfigData
                                {
                                    KeyIndex = posData.KeyIndex,
                                    DisplayName = posData.DisplayName,
                                    KeyCode = (byte)posData.KeyCode,
                                    ConfigType = (byte)posData.ConfigType,
                                    MouseButton = (byte)posData.MouseButton,
                                    TurboEnable = (byte)posData.TurboEnable,
                                    MacroGroup = (byte)posData.MacroGroup
                                };
                                button.DisplayName = posData.DisplayName;
                            }
                            else
                            {
                                // ConfigType = 0 表示未配置，使用按键名称作为默认显示名称
                                button.DisplayName = button.Name;
                            }
                        }
                        else
                        {
                            // 配置文件中没有该键码序号的配置，使用按键名称作为默认显示名称
                            button.DisplayName = button.Name;
                        }
                    }
                    
                    // 直接写入 button_positions.xml（完全覆盖）
                    // 不使用 SavePositions()，因为它会保留现有配置
                    SaveButtonPositionsDirectly(
                        positions,
                        boundingBoxes,
                        nonTransparentPixels,
                        keyIndexes,
                        keyConfigs
                    );
                    
                    // 清空待写配置缓存（因为我们已经直接写入了XML）
                    ButtonKeyConfig.ClearPendingConfigs();
                }
                
                // 统计有配置的按键数量
                int configuredCount = 0;
                // This second pass only counts mapped buttons for the log line; it changes
                // nothing.
                if (buttonImageManager != null)
                {
                    var buttons = buttonImageManager.GetAllButtons();
                    foreach (var kvp in buttons)
                    {
                        var button = kvp.Value;
                        if (configDict.ContainsKey(button.KeyIndex))
                        {
                            var posData = configDict[button.KeyIndex];
                            if (posData.ConfigType > 0)
                            {
                                configuredCount++;
                            }
                        }
                    }
                }
                
                Debug.WriteLine($"成功加载配置并覆盖到 button_positions.xml：{configName}，共处理 {buttonImageManager?.GetAllButtons().Count ?? 0} 个按键，其中 {configuredCount} 个有配置");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"加载配置文件失败：{ex.Message}");
                // Rethrowing lets the worker in BtnLoadConfig_Click stop before writing anything
                // to the device and show the error.
                throw;
            }
        }
        
        /// <summary>
        /// 直接保存按键位置配置（完全覆盖，不保留现有配置）
        /// </summary>
        private void SaveButtonPositionsDirectly(Dictionary<string, Point> positions, Dictionary<string, Rectangle> boundingBoxes, Dictionary<string, HashSet<Point>> nonTransparentPixels, Dictionary<string, int> keyIndexes, Dictionary<int, ButtonKeyConfigData> keyConfigs)
        {
            try
            {
                // Builds a fresh document from the maps alone, so button_positions.xml afterwards
                // holds exactly one entry per key of positions and nothing kept from its earlier
                // contents.
                var configData = new ButtonPositionConfig.ConfigData();
                
                // 只添加 positions 中存在的按键（完全覆盖）
                foreach (var kvp in positions)
                {
                    string buttonName = kvp.Key;
                    Point offset = kvp.Value;
                    // A name missing from boundingBoxes gets Rectangle.Empty, which is written as
                    // four zeros.
                    Rectangle boundingBox = boundingBoxes.ContainsKey(buttonName) ? boundingBoxes[buttonName] : Rectangle.Empty;
                    
                    // 序列化非透明像素列表
                    string nonTransparentPixelsStr = "";
                    if (nonTransparentPixels != null && nonTransparentPixels.ContainsKey(buttonName))
                    {
                        var pixels = nonTransparentPixels[buttonName];
                        var pixelStrs = new List<string>();
                        foreach (var pixel in pixels)
                        {
                            pixelStrs.Add($"{pixel.X},{pixel.Y}");
                        }
                        // Pixels become x,y pairs joined by semicolons in the set's enumeration
                        // order, so points (3, 4) and (5, 6) give 3,4;5,6; an empty set gives an
                        // empty string.
                        nonTransparentPixelsStr = string.Join(";", pixelStrs);
                    }
                    
                    // 获取键索引
                    int keyIndex = -1;
                    // -1 marks a button whose name is missing from keyIndexes; such an entry then
                    // finds no key record unless keyConfigs happens to hold -1.
                    if (keyIndexes != null && keyIndexes.ContainsKey(buttonName))
                    {
                        keyIndex = keyIndexes[buttonName];
                    }
                    
                    // 获取按键映射配置
                    ButtonKeyConfigData keyConfig = null;
                    // Mapping fields come from keyConfigs by KeyIndex; without a record the entry
                    // keeps the button name, ConfigType 0 and MacroGroup 255, the same unmapped
                    // defaults used elsewhere in this form.
                    if (keyConfigs != null && keyConfigs.ContainsKey(keyIndex))
                    {
                        keyConfig = keyConfigs[keyIndex];
                    }
                    
                    // 创建配置数据（合并按键位置配置和按键映射配置）
                    var buttonData = new ButtonPositionConfig.ButtonPositionData
                    {
                        ButtonName = buttonName,
                        KeyIndex = keyIndex,
                        OffsetX = offset.X,
                        OffsetY = offset.Y,
                        BoundingBoxX = boundingBox.X,
                        BoundingBoxY = boundingBox.Y,
                        BoundingBoxWidth = boundingBox.Width,
                        BoundingBoxHeight = boundingBox.Height,
                        NonTransparentPixels = nonTransparentPixelsStr,
                        // 合并按键映射配置（ButtonKeyConfig.xml）
                        DisplayName = keyConfig != null ? keyConfig.DisplayName : buttonName,
                        KeyCode = keyConfig != null ? keyConfig.KeyCode : 0,
                        ConfigType = keyConfig != null ? keyConfig.ConfigType : 0,
                        MouseButton = keyConfig != null ? keyConfig.MouseButton : 0,
                        TurboEnable = keyConfig != null ? keyConfig.TurboEnable : 0,
                        MacroGroup = keyConfig != null ? keyConfig.MacroGroup : 255
                    };
                    
                    configData.ButtonPositions.Add(buttonData);
                }
                
                // 直接保存到文件（完全覆盖）
                string positionConfigPath = Path.Combine(Application.StartupPath, "button_positions.xml");
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ButtonPositionConfig.ConfigData));
                // The file in the executable's folder is truncated and rewritten by
                // FileMode.Create.
                using (FileStream fs = new FileStream(positionConfigPath, FileMode.Create))
                {
                    serializer.Serialize(fs, configData);
                }
                
                Debug.WriteLine($"直接保存了 {configData.ButtonPositions.Count} 个按键位置配置到 {positionConfigPath}（完全覆盖）");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"直接保存按键位置配置失败: {ex.Message}");
                // Rethrown after logging so LoadConfigFromFileAndOverwrite, and through it the
                // load worker, sees the failure.
                throw;
            }
        }
        
        /// <summary>
        /// 写入所有配置到设备
        /// </summary>
        private void WriteAllConfigsToDevice()
        {
            // deviceLock is held only for the connection check; the writes below run without it,
            // so the flag can change while keys are being written.
            lock (deviceLock)
            {
                if (!isDeviceConnected || deviceManager == null)
                {
                    throw new Exception("设备未连接，无法写入配置");
                }
            }
            
            try
            {
                // 读取所有配置（按照键码序号）
                var keyConfigs = ButtonKeyConfig.LoadAllConfigs();
                
                // 写入所有配置到设备
                int successCount = 0;
                int failCount = 0;
                int clearedCount = 0;
                
                // 获取所有有效的键码序号（从界面显示的按键）
                HashSet<int> validKeyIndexes = new HashSet<int>();
                if (buttonImageManager != null)
                {
                    var buttons = buttonImageManager.GetAllButtons();
                    foreach (var kvp in buttons)
                    {
                        // Key indexes go into a set, so buttons sharing a KeyIndex are written
                        // once, and records whose index has no button on screen are never sent.
                        validKeyIndexes.Add(kvp.Value.KeyIndex);
                    }
                }
                
                // 对界面显示的每个按键，写入配置或清除设备上的配置
                foreach (int keyIndex in validKeyIndexes)
                {
                    if (keyConfigs.ContainsKey(keyIndex))
                    {
                        var config = keyConfigs[keyIndex];
                        
                        // ConfigType above 0 is written with Valid 0xAA; ConfigType 0 and a
                        // missing record both send ClearKeyConfig. With buttons 0, 1 and 2 and
                        // records {0: type 1, 1: type 0}, key 0 is written and keys 1 and 2 are
                        // cleared.
                        if (config.ConfigType > 0) // 只写入有效配置
                        {
                            // 创建KeyConfigItem
                            KeyConfigItem configItem = new KeyConfigItem
                            {
                                Valid = 0xAA,  // 有效值
                                KeyIndex = (byte)config.KeyIndex,  // 键码序号
                                ConfigType = config.ConfigType,
                                TargetKeycode = config.KeyCode,
                                MouseButton = config.MouseButton,
                                TurboEnable = config.TurboEnable,
                                MacroGroup = config.MacroGroup
                            };
                            
                            // 写入设备
                            string error;
                            // A failed write is counted and logged, and the loop goes on to the
                            // next key instead of stopping.
                            bool success = deviceManager.WriteKeyConfig(configItem, out error);
                            if (success)
                            {
                                successCount++;
                            }
                            else
                            {
                                failCount++;
                                Debug.WriteLine($"写入按键 {config.KeyIndex} 配置失败：{error}");
                            }
                        }
                        else
                        {
                            // ConfigType = 0 表示未配置，清除设备上的配置
                            string error;
                            bool success = deviceManager.ClearKeyConfig((byte)keyIndex, out error);
                            if (success)
                            {
                                clearedCount++;
                            }
                            else
                            {
                                failCount++;
                                Debug.WriteLine($"清除按键 {keyIndex} 配置失败：{error}");
                            }
                        }
                    }
                    else
                    {
                        // 这个按键在配置文件中没有配置，清除设备上的配置
                        string error;
                        bool success = deviceManager.ClearKeyConfig((byte)keyIndex, out error);
                        if (success)
                        {
                            clearedCount++;
                        }
                        else
                        {
                            failCount++;
                            Debug.WriteLine($"清除按键 {keyIndex} 配置失败：{error}");
                        }
                    }
                    
                    // 延迟一下，避免写入过快
                    Thread.Sleep(50);
                }
                
                // Each key is followed by a 50 ms pause, so 20 keys add about one second; the
                // totals go only to the debug log.
                Debug.WriteLine($"配置写入完成：成功写入 {successCount} 个，清除 {clearedCount} 个，失败 {failCount} 个");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"写入设备配置失败：{ex.Message}");
                // Rethrown so the load worker reports the failure instead of its success message.
                throw;
            }
        }
        
        /// <summary>
        /// 释放资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is handled here; the notification, device and image
            // cleanup is done in OnFormClosing.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        #region Windows 窗体设计器生成的代码
        
        /// <summary>
        /// 初始化组件
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.btnClearAllConfigs = new System.Windows.Forms.Button();
            this.btnReadDeviceConfigs = new System.Windows.Forms.Button();
            this.statusIndicator = new System.Windows.Forms.Panel();
            this.btnSaveConfig = new System.Windows.Forms.Button();
            this.comboConfigList = new System.Windows.Forms.ComboBox();
            this.btnLoadConfig = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox
            // 
            this.pictureBox.BackColor = System.Drawing.Color.Black;
            this.pictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox.Location = new System.Drawing.Point(12, 49);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(BASE_IMAGE_WIDTH, BASE_IMAGE_HEIGHT);
            this.pictureBox.TabIndex = 0;
            this.pictureBox.TabStop = false;
            this.pictureBox.Paint += new System.Windows.Forms.PaintEventHandler(this.PictureBox_Paint);
            this.pictureBox.MouseClick += new System.Windows.Forms.MouseEventHandler(this.PictureBox_MouseClick);
            this.pictureBox.MouseLeave += new System.EventHandler(this.PictureBox_MouseLeave);
            this.pictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.PictureBox_MouseMove);
            // 
            // btnClearAllConfigs
            // 
            this.btnClearAllConfigs.Location = new System.Drawing.Point(12, 12);
            this.btnClearAllConfigs.Name = "btnClearAllConfigs";
            this.btnClearAllConfigs.Size = new System.Drawing.Size(120, 30);
            this.btnClearAllConfigs.TabIndex = 1;
            this.btnClearAllConfigs.Text = "清除所有配置";
            this.btnClearAllConfigs.UseVisualStyleBackColor = true;
            this.btnClearAllConfigs.Click += new System.EventHandler(this.BtnClearAllConfigs_Click);
            // 
            // btnReadDeviceConfigs
            // 
            this.btnReadDeviceConfigs.Location = new System.Drawing.Point(138, 12);
            this.btnReadDeviceConfigs.Name = "btnReadDeviceConfigs";
            this.btnReadDeviceConfigs.Size = new System.Drawing.Size(120, 30);
            this.btnReadDeviceConfigs.TabIndex = 2;
            this.btnReadDeviceConfigs.Text = "读取板载配置";
            this.btnReadDeviceConfigs.UseVisualStyleBackColor = true;
            this.btnReadDeviceConfigs.Visible = false; // 隐藏读取板载配置按钮
            this.btnReadDeviceConfigs.Click += new System.EventHandler(this.BtnReadDeviceConfigs_Click);
            // 
            // statusIndicator
            // 
            this.statusIndicator.BackColor = System.Drawing.SystemColors.Control;
            this.statusIndicator.Location = new System.Drawing.Point(760, 12);
            this.statusIndicator.Name = "statusIndicator";
            this.statusIndicator.Size = new System.Drawing.Size(20, 20);
            this.statusIndicator.TabIndex = 3;
            this.statusIndicator.Paint += new System.Windows.Forms.PaintEventHandler(this.StatusIndicator_Paint);
            // 
            // btnSaveConfig
            // 
            this.btnSaveConfig.Location = new System.Drawing.Point(264, 12);
            this.btnSaveConfig.Name = "btnSaveConfig";
            this.btnSaveConfig.Size = new System.Drawing.Size(100, 30);
            this.btnSaveConfig.TabIndex = 4;
            this.btnSaveConfig.Text = "保存配置";
            this.btnSaveConfig.UseVisualStyleBackColor = true;
            this.btnSaveConfig.Click += new System.EventHandler(this.BtnSaveConfig_Click);
            // 
            // comboConfigList
            // 
            this.comboConfigList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboConfigList.FormattingEnabled = true;
            this.comboConfigList.Location = new System.Drawing.Point(370, 15);
            this.comboConfigList.Name = "comboConfigList";
            this.comboConfigList.Size = new System.Drawing.Size(200, 20);
            this.comboConfigList.TabIndex = 5;
            // 
            // btnLoadConfig
            // 
            this.btnLoadConfig.Location = new System.Drawing.Point(576, 12);
            this.btnLoadConfig.Name = "btnLoadConfig";
            this.btnLoadConfig.Size = new System.Drawing.Size(100, 30);
            this.btnLoadConfig.TabIndex = 6;
            this.btnLoadConfig.Text = "加载并写入";
            this.btnLoadConfig.UseVisualStyleBackColor = true;
            this.btnLoadConfig.Click += new System.EventHandler(this.BtnLoadConfig_Click);
            // 
            // PELMEFEN_GamepadForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(792, 675);
            this.Controls.Add(this.btnLoadConfig);
            this.Controls.Add(this.comboConfigList);
            this.Controls.Add(this.btnSaveConfig);
            this.Controls.Add(this.statusIndicator);
            this.Controls.Add(this.btnReadDeviceConfigs);
            this.Controls.Add(this.btnClearAllConfigs);
            this.Controls.Add(this.pictureBox);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(808, 714);
            this.MinimumSize = new System.Drawing.Size(808, 714);
            this.Name = "PELMEFEN_GamepadForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BOBE游戏手柄按键自定义工具";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}

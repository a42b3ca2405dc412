/*
 * Drives the main form through FormDriver, one xUnit fact per job, and checks up to three places
 * after each step: the form's controls and private fields, the local mapping file read back
 * through ButtonPositionConfig, and the pad's config slots read through FormDriver.PadSlots. Every
 * fact calls FormDriver.Reset first and builds its driver in a using block, so the form is
 * disposed when the fact ends. Mappings go through Map, toolbar buttons through Click, and private
 * handlers such as the mouse, device-change and read-device ones are invoked by name with Call.
 * Where a click shows message boxes, Run wraps it and the assertions index the returned messages,
 * confirmation first and result after.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace OblaNia.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md, through the form as Program starts it and the pad stand-in.
    /// </summary>
    public class JobTests
    {
        [Fact]
        public void StartShowsThePadPictureButtonsAndToolbarAndConnects()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                var picture = driver.Get<PictureBox>("pictureBox");
                // The picture shown at start must have the full 768 by 614 size, and the manager
                // must hold all 16 pad buttons.
                Assert.Equal(new Size(768, 614), picture.Image.Size);
                Assert.Equal(16, driver.Get<ButtonImageManager>("buttonImageManager").GetAllButtons().Count);
                // The three toolbar buttons are matched by field name, in the same order as the
                // expected captions.
                Assert.Equal(new[] { "清除所有配置", "保存配置", "加载并写入" },
                    new[] { "btnClearAllConfigs", "btnSaveConfig", "btnLoadConfig" }.Select(b => driver.Get<Button>(b).Text));
                Assert.True(driver.Get<Panel>("statusIndicator").Visible);
                // With the pad plugged in, the form marks itself connected during start, before
                // any user action.
                Assert.True(driver.Get<bool>("isDeviceConnected"));
            }
        }

        [Fact]
        public void HoverFindsTheButtonUnderTheMouseAndLeavingClearsIt()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                var key7 = driver.Button("KEY7");
                // Any pixel from KEY7's non-transparent set lies inside its shape, so the first
                // one is enough to hit it.
                Point inside = key7.NonTransparentPixels.First();
                driver.Call("PictureBox_MouseMove", null, new MouseEventArgs(MouseButtons.None, 0, inside.X, inside.Y, 0));
                // The hover field and the manager's own lookup must return the same ButtonInfo
                // instance, not just an equal one.
                Assert.Same(key7, driver.Get<ButtonImageManager.ButtonInfo>("hoveredButton"));
                Assert.Same(key7, driver.Get<ButtonImageManager>("buttonImageManager").FindButtonAtPoint(inside));
                driver.Call("PictureBox_MouseLeave", null, EventArgs.Empty);
                Assert.Null(driver.Get<ButtonImageManager.ButtonInfo>("hoveredButton"));
            }
        }

        [Fact]
        public void MappingWritesTheLocalFileAndThePad()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                driver.Map("KEY7", "C");
                Assert.Equal("C", driver.Button("KEY7").DisplayName);
                // The local file is keyed by the button's key index, so KEY7 is entry 7 and the
                // test expects keycode 0x06 for "C".
                Assert.Equal(0x06, ButtonPositionConfig.LoadButtonKeyConfigs()[7].KeyCode);
                var slot = FormDriver.PadSlots()[7];
                // The seven slot fields are packed into one array so the whole slot is compared at
                // once; config type 1 is the key case here.
                Assert.Equal(new byte[] { 0xAA, 7, 1, 0x06, 0, 0, 255 },
                    new[] { slot.Valid, slot.KeyIndex, slot.ConfigType, slot.TargetKeycode, slot.MouseButton, slot.TurboEnable, slot.MacroGroup });

                driver.Map("KEY4", "鼠标右键");
                // A mouse choice gives config type 7 with the button number in MouseButton, here 1
                // for the right button, and no keycode check.
                Assert.Equal(new byte[] { 7, 1 }, new[] { FormDriver.PadSlots()[4].ConfigType, FormDriver.PadSlots()[4].MouseButton });
            }
        }

        [Fact]
        public void UnmappingDeletesTheLocalMappingAndClearsThePadSlot()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                driver.Map("KEY7", "C");
                // Choosing "(未配置)" must undo the mapping: the button falls back to its own name,
                // entry 7 leaves the file and the pad slot is emptied.
                driver.Map("KEY7", "(未配置)");
                Assert.Equal("KEY7", driver.Button("KEY7").DisplayName);
                Assert.False(ButtonPositionConfig.LoadButtonKeyConfigs().ContainsKey(7));
                Assert.Empty(FormDriver.PadSlots());
            }
        }

        [Fact]
        public void ClearAllEmptiesThePadAndTheLocalMappings()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                driver.Map("KEY1", "A");
                driver.Map("KEY2", "鼠标左键");
                var messages = driver.Run(() => driver.Click("btnClearAllConfigs"), 2);
                // messages[0] is the confirmation the clear asks first; messages[1] is its result
                // once confirmed.
                Assert.StartsWith("确定要清除所有配置吗", messages[0]);
                Assert.StartsWith("所有配置已成功清除", messages[1]);
                Assert.Empty(FormDriver.PadSlots());
                Assert.Empty(ButtonPositionConfig.LoadButtonKeyConfigs());
                // After a clear, a button's display name falls back to its own button name.
                Assert.Equal("KEY1", driver.Button("KEY1").DisplayName);

                // The pad stops answering: the clear says so, and the local mappings are still cleared.
                driver.Map("KEY1", "A");
                Environment.SetEnvironmentVariable("PAD_STANDIN_UNPLUGGED", "1");
                // With the pad unplugged the clear raises three messages: the confirmation, the
                // device error at index 1 and the summary at index 2.
                messages = driver.Run(() => driver.Click("btnClearAllConfigs"), 3);
                Assert.StartsWith("清除设备配置失败", messages[1]);
                Assert.StartsWith("本地配置已清除，但设备配置清除失败", messages[2]);
                // The local file is emptied even though the device step failed.
                Assert.Empty(ButtonPositionConfig.LoadButtonKeyConfigs());
            }
        }

        [Fact]
        public void WithNoPadTheLightStaysRedAndClearAllAndLoadWorkOnLocalFiles()
        {
            FormDriver.Reset(padPlugged: false);
            // Both the reset and the driver are told there is no pad, so the form starts
            // disconnected.
            using (var driver = new FormDriver(padPlugged: false))
            {
                Assert.False(driver.Get<bool>("isDeviceConnected"));
                driver.Map("KEY3", "B");
                driver.ProfileName = "nopad";
                driver.Click("btnSaveConfig");
                // KEY3 is changed after saving so the later load can show the saved value "B"
                // winning over "D".
                driver.Map("KEY3", "D");

                // Without a pad the clear still succeeds locally and its result message carries
                // the not-connected note.
                Assert.StartsWith("本地配置已清除！\n\n注意：设备未连接", driver.Run(() => driver.Click("btnClearAllConfigs"), 2)[1]);
                Assert.Empty(ButtonPositionConfig.LoadButtonKeyConfigs());

                driver.Get<ComboBox>("comboConfigList").SelectedItem = "nopad";
                Assert.Contains("设备未连接", driver.Run(() => driver.Click("btnLoadConfig"), 2)[1]);
                // Loading rewrites the local file from the profile, so key index 3 holds "B" again
                // and the button shows it.
                Assert.Equal("B", ButtonPositionConfig.LoadButtonKeyConfigs()[3].DisplayName);
                Assert.Equal("B", driver.Button("KEY3").DisplayName);
            }
        }

        [Fact]
        public void SavingAProfileWritesEveryButtonAndRefusesBadNames()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                driver.Map("KEY5", "F1");
                driver.ProfileName = "race";
                driver.Click("btnSaveConfig");
                Assert.StartsWith("配置已保存到", driver.Messages.Last());
                Assert.Contains("race", driver.Get<ComboBox>("comboConfigList").Items.Cast<string>());
                string profile = File.ReadAllText(Path.Combine(FormDriver.ConfigFolder, "race.xml"));
                // Splitting on the tag gives one more piece than there are tags, e.g. 17 pieces
                // for 16 buttons, so every button is written, mapped or not.
                Assert.Equal(16, profile.Split(new[] { "<ButtonName>" }, StringSplitOptions.None).Length - 1);
                Assert.Contains("<DisplayName>F1</DisplayName>", profile);

                // A blank name and a name with a slash are both refused with their own message.
                driver.ProfileName = "  ";
                driver.Click("btnSaveConfig");
                Assert.Equal("配置名称不能为空！", driver.Messages.Last());
                driver.ProfileName = "a/b";
                driver.Click("btnSaveConfig");
                Assert.Equal("配置名称包含非法字符！", driver.Messages.Last());
                // Only the first save wrote a file; the two refused names left nothing in the
                // folder.
                Assert.Equal(new[] { "race.xml" }, Directory.GetFiles(FormDriver.ConfigFolder).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void LoadingAProfileReplacesTheLocalFileAndWritesThePad()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                driver.Map("KEY8", "Q");
                driver.ProfileName = "fps";
                driver.Click("btnSaveConfig");
                // After saving "fps", KEY8 is unmapped and KEY9 mapped, so the load has to undo
                // both changes.
                driver.Map("KEY8", "(未配置)");
                driver.Map("KEY9", "E");

                driver.Get<ComboBox>("comboConfigList").SelectedItem = "fps";
                var messages = driver.Run(() => driver.Click("btnLoadConfig"), 2);
                Assert.StartsWith("确定要加载配置 \"fps\"", messages[0]);
                Assert.StartsWith("配置 \"fps\" 已成功加载并写入设备", messages[1]);
                // The load replaces the local mappings rather than merging them: only key 8
                // remains and KEY9 is back to its own name.
                Assert.Equal(new[] { 8 }, ButtonPositionConfig.LoadButtonKeyConfigs().Keys);
                Assert.Equal("Q", driver.Button("KEY8").DisplayName);
                Assert.Equal("KEY9", driver.Button("KEY9").DisplayName);
                var pad = FormDriver.PadSlots();
                Assert.Equal(new byte[] { 8 }, pad.Keys);
                // The pad holds only slot 8, with the keycode HidKeyCodes gives for "Q".
                Assert.Equal(HidKeyCodes.GetKeyCode("Q"), pad[8].TargetKeycode);

                // Closing the window while a load still writes to the pad ends the load with no box left over.
                driver.Run(() => driver.Click("btnLoadConfig"), 1);
                // Run took only the confirmation, so the load is still running when the form
                // closes; Pump then gives it up to 1000 ms to finish.
                driver.Form.Close();
                driver.Pump(1000);
                // No result box appeared, so the last message is still the confirmation.
                Assert.StartsWith("确定要加载配置", driver.Messages.Last());
            }
        }

        [Fact]
        public void ReadingThePadReplacesTheLocalMappingsWithTheKeyNames()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                driver.Map("KEY0", "Z");
                // Two slots are placed on the pad directly: a key with keycode 0x2C on index 10
                // and a mouse entry with button 2 on index 11.
                FormDriver.PutOnPad(new KeyConfigItem { Valid = 0xAA, KeyIndex = 10, ConfigType = 1, TargetKeycode = 0x2C, MacroGroup = 255 },
                    new KeyConfigItem { Valid = 0xAA, KeyIndex = 11, ConfigType = 7, TargetKeycode = 3, MouseButton = 2, MacroGroup = 255 });

                // The read handler is called by name since it has no toolbar field used here; its
                // second message reports two configs read.
                var messages = driver.Run(() => driver.Call("BtnReadDeviceConfigs_Click", null, EventArgs.Empty), 2);
                Assert.StartsWith("成功从设备读取 2 个按键配置", messages[1]);
                // The read replaced the local mappings, so KEY0's earlier "Z" is gone while KEY10
                // and KEY11 show the names of the codes read.
                Assert.Equal(new[] { "KEY0", "Space", "鼠标中键" }, new[] { "KEY0", "KEY10", "KEY11" }.Select(b => driver.Button(b).DisplayName));
                Assert.Equal(new[] { 10, 11 }, ButtonPositionConfig.LoadButtonKeyConfigs().Keys.OrderBy(k => k));
            }
        }

        [Fact]
        public void DeviceChangeMessagesForThePadDisconnectAndConnect()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                // Each pair is a device-change code and the connection state the form must reach
                // after it: 0x8004 disconnects, then 0x8000 reconnects.
                foreach (var (change, connected) in new[] { (0x8004, false), (0x8000, true) })
                {
                    // DEV_BROADCAST_DEVICEINTERFACE: 28 header bytes on 32 and 64 bits, then the UTF-16 name.
                    string name = @"\\?\HID#VID_353F&PID_812B#7&1&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
                    // The buffer holds the 28 header bytes plus two bytes per UTF-16 character
                    // including the terminator, so a name of n chars needs 28 + 2(n+1) bytes.
                    IntPtr broadcast = Marshal.AllocHGlobal(28 + 2 * (name.Length + 1));
                    Marshal.Copy((name + "\0").ToCharArray(), 0, broadcast + 28, name.Length + 1);
                    // 0x0219 is WM_DEVICECHANGE; the change code goes in wParam and the broadcast
                    // buffer in lParam.
                    var message = Message.Create(driver.Form.Handle, 0x0219, new IntPtr(change), broadcast);
                    driver.Call("WndProc", message);
                    // WaitFor is used rather than one read, so the flag may change after WndProc
                    // returns.
                    Assert.True(driver.WaitFor(() => driver.Get<bool>("isDeviceConnected") == connected));
                    Marshal.FreeHGlobal(broadcast);
                }
            }
        }

        [Fact]
        public void ClosingSavesTheButtonsAndTheNextStartReadsThemBack()
        {
            FormDriver.Reset(padPlugged: true);
            // Disposing this driver closes the form, and the close is what saves the buttons and
            // KEY12's mapping.
            using (var driver = new FormDriver())
                driver.Map("KEY12", "Tab");

            // The saved pixels, not the image, decide where KEY12 is after a restart.
            var pixels = ButtonPositionConfig.LoadNonTransparentPixels();
            // The close saved a pixel set for each of the 16 buttons.
            Assert.Equal(16, pixels.Count);
            // KEY12's shape is replaced by five pixels, x 700 to 704 on row 600, and saved
            // together with the other stored data.
            pixels["KEY12"] = new System.Collections.Generic.HashSet<Point>(Enumerable.Range(0, 5).Select(x => new Point(700 + x, 600)));
            ButtonPositionConfig.SaveButtonPositions(ButtonPositionConfig.LoadButtonPositions(), ButtonPositionConfig.LoadBoundingBoxes(),
                pixels, ButtonPositionConfig.LoadKeyIndexes(), ButtonPositionConfig.LoadButtonKeyConfigs());

            using (var driver = new FormDriver())
            {
                Assert.Equal("Tab", driver.Button("KEY12").DisplayName);
                // Point (702, 600) lies only in the edited pixels, so the restarted form can find
                // KEY12 there only if it read the saved pixels.
                Assert.Same(driver.Button("KEY12"), driver.Call("FindButtonAtPointCustom", new Point(702, 600)));
            }
        }
    }
}

/*
 * Checks the rules the form's jobs rely on, each test starting from FormDriver.Reset so the
 * position file, pending key configs and simulated pad begin in a known state. The Save helper
 * writes the position file from nothing but a pixel map and optional key configs. Later asserts
 * read the file back through the separate Load methods. FormDriver is used to call the form's
 * private handlers and capture the messages they show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OblaNia.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the position file, the key names, the pending key configs and the pad's error paths.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// A key config for key index 2 that round-trips through the position file, so its fields
        /// are checked one by one after loading.
        /// </summary>
        private static readonly ButtonKeyConfigData Mapped = new ButtonKeyConfigData { KeyIndex = 2, DisplayName = "A", KeyCode = 4, ConfigType = 1, MacroGroup = 255 };

        /// <summary>
        /// Derives every saved field from the pixel map: each button gets location (10, 20) and box
        /// (10, 20, 3, 1), and its key index comes from the text after the first three characters,
        /// so "KEY3" gives 3. Configs are keyed by KeyIndex, so two configs with the same index
        /// would throw in ToDictionary.
        /// </summary>
        private static void Save(Dictionary<string, HashSet<Point>> pixels, params ButtonKeyConfigData[] configs)
        {
            ButtonPositionConfig.SaveButtonPositions(
                pixels.ToDictionary(p => p.Key, p => new Point(10, 20)),
                pixels.ToDictionary(p => p.Key, p => new Rectangle(10, 20, 3, 1)),
                pixels,
                pixels.ToDictionary(p => p.Key, p => int.Parse(p.Key.Substring(3))),
                configs.ToDictionary(c => c.KeyIndex));
        }

        [Fact]
        public void PositionFileRoundTripsAndKeepsTheButtonsASaveIsNotGiven()
        {
            FormDriver.Reset(padPlugged: true);
            // The file is deleted so the first loads prove that a missing file yields empty maps
            // rather than an error.
            File.Delete(FormDriver.PositionsFile);
            Assert.Empty(ButtonPositionConfig.LoadButtonPositions());
            Assert.Empty(ButtonPositionConfig.LoadButtonKeyConfigs());

            var pixels = new HashSet<Point> { new Point(10, 20), new Point(12, 20) };
            Save(new Dictionary<string, HashSet<Point>> { ["KEY2"] = pixels, ["KEY3"] = pixels }, Mapped);
            // This second save names only KEY3 and passes no configs. The asserts below show KEY2
            // and its config survive, while KEY3's pixels are replaced by the single point (1, 1).
            Save(new Dictionary<string, HashSet<Point>> { ["KEY3"] = new HashSet<Point> { new Point(1, 1) } });

            Assert.Equal(new Point(10, 20), ButtonPositionConfig.LoadButtonPositions()["KEY2"]);
            Assert.Equal(new Rectangle(10, 20, 3, 1), ButtonPositionConfig.LoadBoundingBoxes()["KEY2"]);
            Assert.True(pixels.SetEquals(ButtonPositionConfig.LoadNonTransparentPixels()["KEY2"]));
            Assert.Equal(new Point(1, 1), ButtonPositionConfig.LoadNonTransparentPixels()["KEY3"].Single());
            Assert.Equal(3, ButtonPositionConfig.LoadKeyIndexes()["KEY3"]);
            var loaded = ButtonPositionConfig.LoadButtonKeyConfigs();
            Assert.Equal(new[] { 2 }, loaded.Keys);
            Assert.Equal(new object[] { "A", (byte)4, (byte)1, (byte)255 }, new object[] { loaded[2].DisplayName, loaded[2].KeyCode, loaded[2].ConfigType, loaded[2].MacroGroup });
        }

        [Fact]
        public void AButtonSavedWithNoPixelsIsAnalysedAgainAndStaysClickable()
        {
            FormDriver.Reset(padPlugged: true);
            // An empty pixel set is saved, but the load shows it is not stored at all. The manager
            // must then find the pixels again from the image itself.
            Save(new Dictionary<string, HashSet<Point>> { ["KEY7"] = new HashSet<Point>() });
            Assert.False(ButtonPositionConfig.LoadNonTransparentPixels().ContainsKey("KEY7"));

            var manager = new ButtonImageManager(Path.Combine(FormDriver.Folder, "Images", "btnimg"));
            // KEY7.png is a disc centred on (580, 210).
            Assert.Contains(new Point(580, 210), manager.GetButton("KEY7").NonTransparentPixels);
        }

        [Fact]
        public void AnUnknownKeyNameIsRefusedAndNothingIsMapped()
        {
            // The lookup returns null for an unknown name, and ApplyKeyConfig must then stop: no
            // new display name, no saved config and no slot written to the pad.
            Assert.Null(HidKeyCodes.GetKeyCode("NoSuchKey"));
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                driver.Call("ApplyKeyConfig", driver.Button("KEY6"), "NoSuchKey");
                Assert.Equal("无法获取键名 \"NoSuchKey\" 的键码", driver.Messages.Last());
                Assert.Equal("KEY6", driver.Button("KEY6").DisplayName);
                Assert.Empty(ButtonKeyConfig.LoadAllConfigs());
                Assert.Empty(FormDriver.PadSlots());
            }
        }

        [Fact]
        public void PendingKeyConfigsOverrideTheFileAndDeletionsWin()
        {
            FormDriver.Reset(padPlugged: true);
            Save(new Dictionary<string, HashSet<Point>> { ["KEY2"] = new HashSet<Point> { new Point(1, 1) } }, Mapped);

            // Pending configs sit above the file. After DeleteConfig, GetConfig gives null even
            // though the position file still holds "A", and a later SaveConfig brings the key
            // back.
            ButtonKeyConfig.SaveConfig(new ButtonKeyConfigData { KeyIndex = 2, DisplayName = "B", KeyCode = 5, ConfigType = 1 });
            Assert.Equal("B", ButtonKeyConfig.GetConfig(2).DisplayName);
            ButtonKeyConfig.DeleteConfig(2);
            Assert.Null(ButtonKeyConfig.GetConfig(2));
            Assert.Equal("A", ButtonPositionConfig.LoadButtonKeyConfigs()[2].DisplayName);
            ButtonKeyConfig.SaveConfig(new ButtonKeyConfigData { KeyIndex = 2, DisplayName = "C", KeyCode = 6, ConfigType = 1 });
            Assert.Equal("C", ButtonKeyConfig.GetConfig(2).DisplayName);
            FormDriver.Reset(padPlugged: true);
        }

        [Fact]
        public void ReadingAnEmptyPadSaysSoAndTheFormGoesOn()
        {
            FormDriver.Reset(padPlugged: true);
            using (var driver = new FormDriver())
            {
                // Run captures two messages for the click; the second carries the outcome, and the
                // form must leave the clear button enabled.
                var messages = driver.Run(() => driver.Call("BtnReadDeviceConfigs_Click", null, EventArgs.Empty), 2);
                Assert.StartsWith("设备上没有配置任何按键", messages[1]);
                Assert.True(driver.WaitFor(() => driver.Get<Button>("btnClearAllConfigs").Enabled));

                // A single pad slot for key index 10 whose target key code 0x2C must show up on
                // KEY10 as the name "Space".
                FormDriver.PutOnPad(new KeyConfigItem { Valid = 0xAA, KeyIndex = 10, ConfigType = 1, TargetKeycode = 0x2C, MacroGroup = 255 });
                messages = driver.Run(() => driver.Call("BtnReadDeviceConfigs_Click", null, EventArgs.Empty), 2);
                Assert.StartsWith("成功从设备读取 1 个按键配置", messages[1]);
                Assert.Equal("Space", driver.Button("KEY10").DisplayName);
            }
        }

        [Fact]
        public void ThePadManagerRefusesWhenThePadIsAbsentOrTheSlotDoesNotExist()
        {
            FormDriver.Reset(padPlugged: true);
            var manager = new KeyConfigDeviceManager();
            // Only the pair 0x353F, 0x812B connects. After the failed connect, both write and read
            // report the same not-connected text.
            Assert.False(manager.ConnectDevice(0x1234, 0x5678));
            Assert.False(manager.WriteKeyConfig(new KeyConfigItem { Valid = 0xAA, KeyIndex = 1 }, out string error));
            Assert.Equal("设备未连接", error);
            Assert.Null(manager.ReadAllConfigs(out error));
            Assert.Equal("设备未连接", error);

            Assert.True(manager.ConnectDevice(0x353F, 0x812B));
            // KEY_SLOT_COUNT is one past the last slot index, so this write is rejected and the
            // pad's status comes back in the error.
            Assert.False(manager.WriteKeyConfig(new KeyConfigItem { Valid = 0xAA, KeyIndex = KeyConfigDeviceManager.KEY_SLOT_COUNT }, out error));
            Assert.Contains("状态0x01", error);
            manager.DisconnectDevice();
            Assert.False(manager.ClearAllConfigs(out error));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace OblaNia.Tests
{
    /// <summary>
    /// Starts PELMEFEN_GamepadForm as Program does, with its files in the test output folder, pumps its
    /// messages, and answers its message boxes and the profile name dialog.
    /// </summary>
    internal sealed class FormDriver : IDisposable
    {
        // Application.StartupPath comes from the command line, which names the test host; point it here.
        [DllImport("__Internal")]
        private static extern void mono_runtime_set_main_args(int argc, string[] argv);

        public static readonly string Folder = Path.GetDirectoryName(typeof(PELMEFEN_GamepadForm).Assembly.Location);
        public static readonly string PositionsFile = Path.Combine(Folder, "button_positions.xml");
        public static readonly string ConfigFolder = Path.Combine(Folder, "config");
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public readonly PELMEFEN_GamepadForm Form;
        public readonly List<string> Messages = new List<string>();
        public DialogResult Answer = DialogResult.Yes;
        public string ProfileName;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

        static FormDriver()
        {
            mono_runtime_set_main_args(1, new[] { Path.Combine(Folder, "OblaNia.exe") });
        }

        /// <summary>
        /// Empties the pad and the local files (keeping the analysed button pixels) and plugs the pad in or out.
        /// </summary>
        public static void Reset(bool padPlugged)
        {
            Environment.SetEnvironmentVariable("PAD_STANDIN_UNPLUGGED", padPlugged ? null : "1");
            File.Delete(Path.Combine(Folder, "pad_memory.bin"));
            if (Directory.Exists(ConfigFolder))
                Directory.Delete(ConfigFolder, true);
            typeof(ButtonKeyConfig).GetMethod("ClearPendingConfigs", Private).Invoke(null, null);
            if (File.Exists(PositionsFile))
                ButtonPositionConfig.SaveButtonPositions(ButtonPositionConfig.LoadButtonPositions(), ButtonPositionConfig.LoadBoundingBoxes(),
                    ButtonPositionConfig.LoadNonTransparentPixels(), ButtonPositionConfig.LoadKeyIndexes(), new Dictionary<int, ButtonKeyConfigData>());
        }

        public FormDriver(bool padPlugged = true)
        {
            Form = new PELMEFEN_GamepadForm();
            Form.Show();
            timer.Tick += (s, e) => AnswerDialogs();
            timer.Start();
            // The form connects 500 ms after it starts.
            Pump(1000);
            if (padPlugged)
                Assert(WaitFor(() => Get<bool>("isDeviceConnected")), "the pad did not connect");
        }

        private void AnswerDialogs()
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
            {
                if (dialog.GetType().Name == "MessageBoxForm")
                {
                    Messages.Add((string)dialog.GetType().GetField("msgbox_text", Private).GetValue(dialog));
                    dialog.DialogResult = Answer;
                }
                else if (dialog.Text == "保存配置")
                {
                    dialog.Controls.OfType<TextBox>().Single().Text = ProfileName;
                    dialog.DialogResult = DialogResult.OK;
                }
            }
        }

        public T Get<T>(string field)
        {
            return (T)typeof(PELMEFEN_GamepadForm).GetField(field, Private).GetValue(Form);
        }

        public object Call(string method, params object[] args)
        {
            return typeof(PELMEFEN_GamepadForm).GetMethod(method, Private).Invoke(Form, args);
        }

        public void Click(string button)
        {
            Get<Button>(button).PerformClick();
        }

        public ButtonImageManager.ButtonInfo Button(string name)
        {
            return Get<ButtonImageManager>("buttonImageManager").GetButton(name);
        }

        /// <summary>
        /// Clicks a button on the picture as the user does and picks a name from the list that opens.
        /// </summary>
        public void Map(string buttonName, string keyName)
        {
            var button = Button(buttonName);
            Call("OnButtonClicked", button, MouseButtons.Left);
            var list = Form.Controls.OfType<ComboBox>().Last(c => c != Get<ComboBox>("comboConfigList"));
            list.SelectedItem = keyName;
            Pump(100);
        }

        /// <summary>
        /// Runs a job, which may go on on a worker thread, until it has shown this many message boxes; returns their texts.
        /// </summary>
        public string[] Run(Action job, int messages)
        {
            int seen = Messages.Count;
            job();
            Assert(WaitFor(() => Messages.Count >= seen + messages), "the job showed too few message boxes");
            Pump(200);
            return Messages.Skip(seen).ToArray();
        }

        public bool WaitFor(Func<bool> done, int milliseconds = 10000)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (!done() && DateTime.Now < until)
                Pump(20);
            return done();
        }

        public void Pump(int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            do
            {
                Application.DoEvents();
                Thread.Sleep(10);
            } while (DateTime.Now < until);
        }

        private static void Assert(bool condition, string message)
        {
            Xunit.Assert.True(condition, message);
        }

        public void Dispose()
        {
            timer.Stop();
            Form.Close();
            Form.Dispose();
            Pump(50);
        }

        /// <summary>
        /// Empties the pad and puts these records on it, through a second connection.
        /// </summary>
        public static void PutOnPad(params KeyConfigItem[] records)
        {
            var manager = new KeyConfigDeviceManager();
            Xunit.Assert.True(manager.ConnectDevice(0x353F, 0x812B));
            manager.ClearAllConfigs(out _);
            foreach (var record in records)
                Xunit.Assert.True(manager.WriteKeyConfig(record, out _));
            manager.DisconnectDevice();
        }

        /// <summary>
        /// What the pad holds, read through a second connection.
        /// </summary>
        public static Dictionary<byte, KeyConfigItem> PadSlots()
        {
            var manager = new KeyConfigDeviceManager();
            Xunit.Assert.True(manager.ConnectDevice(0x353F, 0x812B));
            var slots = manager.ReadAllConfigs(out string error);
            manager.DisconnectDevice();
            Xunit.Assert.Equal(string.Empty, error);
            return slots;
        }
    }
}

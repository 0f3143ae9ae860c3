using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CommandLine.Utility;
using Termie;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BootLoader.Tests
{
    /// <summary>
    /// Intel HEX text written by hand, independent of the program's own writer.
    /// </summary>
    static class Hex
    {
        public static string Record(int address, int type, params int[] data)
        {
            List<int> bytes = new List<int> { data.Length, (address >> 8) & 0xFF, address & 0xFF, type };
            bytes.AddRange(data);
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2"))) + ((-bytes.Sum()) & 0xFF).ToString("X2");
        }

        /// <summary>
        /// An image with code at 0x400, the masked part number at 0x5FF8, NVR bytes 1..8 at 0 and a
        /// 6-byte boot info table with the given {ID, value} entries.
        /// </summary>
        public static string Image(string name, int[] partnumber, params int[] table)
        {
            List<string> lines = new List<string> { Record(0, 4, 0, 0) };
            for (int a = 0x400; a < 0x500; a += 16)
                lines.Add(Record(a, 0, Enumerable.Range(a, 16).Select(b => (b * 7) & 0xFF).ToArray()));
            lines.Add(Record(0x5FF8, 0, partnumber.Select(b => b ^ 0x19).ToArray()));
            lines.Add(Record(0, 4, 0, 0xF0));
            lines.Add(Record(0, 0, 1, 2, 3, 4, 5, 6, 7, 8));
            lines.Add(Record(0, 4, 0, 0x81));
            List<int> bytes = new List<int>();
            for (int i = 0; i < table.Length; i += 2)
                bytes.AddRange(new[] { table[i], 0, (table[i + 1] >> 24) & 255, (table[i + 1] >> 16) & 255, (table[i + 1] >> 8) & 255, table[i + 1] & 255 });
            bytes.AddRange(Enumerable.Repeat(0xFF, 6));
            for (int a = 0; a < bytes.Count; a += 16)
                lines.Add(Record(a, 0, bytes.Skip(a).Take(16).ToArray()));
            lines.Add(":00000001FF");
            string path = Path.Combine(App.Dir, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        // Boot info table IDs
        public const int RS232 = 18, USB = 19, Slave = 20, DisplayNVRID = 28, NVRIDAddress = 29, NVRIDBytes = 30;
        public const int StartProgMem = 2, EndProgMemory = 3, StartEmulatedEEPROM = 4, StartNonErase = 6, EndNonErase = 7;
        public const int ConfigBytesAddress = 26, ConfigBytesInFlash = 27;

        public static string UsbImage(string name, params int[] partnumber)
        {
            return Image(name, partnumber, USB, 1, RS232, 0, DisplayNVRID, 1, NVRIDAddress, 0xF0, NVRIDBytes, 8);
        }
    }

    /// <summary>
    /// The program's main window, started once from a settings file of the tests' own and run on
    /// its own UI thread; message boxes and other dialogs it opens are answered by Dialogs.
    /// </summary>
    static class App
    {
        public static readonly string Dir = Path.GetDirectoryName(typeof(App).Assembly.Location);
        public static readonly MainForm Form;
        /// <summary>Texts of the message boxes closed so far.</summary>
        public static readonly List<string> Messages = new List<string>();
        /// <summary>Answers the next dialog that is not a message box; it is then closed.</summary>
        public static Action<Form> Dialogs = null;
        public static readonly List<string> DialogsSeen = new List<string>();

        static App()
        {
            Hex.UsbImage("fixture.hex", 0xAB, 0xCD, 0x00, 0x01);
            File.WriteAllText(Path.Combine(Dir, "fixture.ini"), "[SUITESETTINGS]\nApplicationTitle=Fixture title\nHexFilePath=" + Dir +
                "\nHexFile=fixture.hex\nAutoLoadHexFile=true\nWriteNVRData=true\nProductionTestEnabled=true\nForceFWPartnumberMatch=true\nCompatibleFW1=ABCD\n");
            ManualResetEvent shown = new ManualResetEvent(false);
            MainForm form = null;
            // The UI thread must not touch App's statics while this constructor runs.
            string ini = Path.Combine(Dir, "fixture.ini"), log = Path.Combine(Dir, "fixture.log");
            Thread ui = new Thread(() =>
            {
                form = new MainForm(new Arguments(new string[0]));
                form.ini = new IniFile(ini);
                form.Shown += delegate { form.logpath = log; shown.Set(); };
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            shown.WaitOne();
            Form = form;
            new Thread(AnswerDialogs) { IsBackground = true }.Start();
        }

        private static void AnswerDialogs()
        {
            FieldInfo text = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic).GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            while (true)
            {
                Thread.Sleep(100);
                Form[] open = Ui(() => Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToArray());
                foreach (Form f in open)
                {
                    try
                    {
                        if (f.GetType().Name == "MessageBoxForm")
                            lock (Messages) Messages.Add((string)text.GetValue(f));
                        else
                        {
                            lock (DialogsSeen) DialogsSeen.Add(f.GetType().Name + ":" + string.Join("|", AllControls(f).Select(c => c.Text)));
                            Action<Form> answer = Dialogs;
                            Dialogs = null;
                            if (answer != null) f.Invoke(answer, f);
                        }
                        f.Invoke((Action)(() => { if (f.Visible) f.Close(); }));
                    }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                }
            }
        }

        public static IEnumerable<Control> AllControls(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control child in AllControls(c)) yield return child;
            }
        }

        public static T Ui<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        public static void Ui(Action a)
        {
            Form.Invoke(a);
        }

        public static bool WaitFor(Func<bool> condition, int ms = 20000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        public static string Status { get { return Ui(() => Form.lblConnectionStatus.Text); } }
        public static string Message { get { return Ui(() => Form.Controls.Find("lblMessage", true)[0].Text); } }
        public static string Memory { get { return Ui(() => Form.Controls.Find("tbxMain", true)[0].Text); } }

        /// <summary>Opens the image and waits for the unit in user mode.</summary>
        public static void UserMode(string image)
        {
            Ui(() => Form.tsOpenHEX(image));
            if (Form.booti.DeviceDetected || !WaitFor(() => Status.StartsWith("Device found"), 5000))
            {
                Ui(() => Form.tsRestartTarget());
                Assert.True(WaitFor(() => Status.StartsWith("Device found")), Status);
            }
        }

        /// <summary>Opens the image and waits for the unit in bootload mode.</summary>
        public static void BootMode(string image)
        {
            UserMode(image);
            Ui(() => Form.btnEnterBootload_Click(null, null));
            Assert.True(WaitFor(() => Status == "Ready."), Status);
        }

        /// <summary>Starts the serial stand-in (serialunit) with its COM link in the tests' folder.</summary>
        public static Process StartSerialUnit(string args)
        {
            Process unit = Process.Start(new ProcessStartInfo(Path.Combine(Dir, "serialunit"), args + " " + Dir) { UseShellExecute = false, RedirectStandardOutput = true });
            unit.StandardOutput.ReadLine();
            AppDomain.CurrentDomain.ProcessExit += delegate { unit.Kill(); };
            return unit;
        }

        /// <summary>The log file of the last Run.</summary>
        public static string Log = "";

        /// <summary>Runs the program as its users start it and answers its message boxes.</summary>
        public static int Run(params string[] args)
        {
            // The program finds its settings and log from its own path lowercased.
            string dir = Dir;
            if (dir != dir.ToLower())
            {
                dir = Path.Combine(Path.GetTempPath(), "bootloader-tests");
                Process.Start("cp", "-a " + Dir + "/. " + dir).WaitForExit();
            }
            Process p = Process.Start(new ProcessStartInfo("mono", Path.Combine(dir, "BootLoader.exe") + " " + string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = dir });
            for (int i = 0; i < 60 && !p.WaitForExit(1000); i++)
                Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false }).WaitForExit();
            if (!p.HasExited) p.Kill();
            Log = File.Exists(Path.Combine(dir, "bootloader.log")) ? File.ReadAllText(Path.Combine(dir, "bootloader.log")) : "";
            return p.ExitCode;
        }
    }
}

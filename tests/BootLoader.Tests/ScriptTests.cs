using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BootLoader.Tests
{
    /// <summary>
    /// The one-click upgrade with the shipped settings (oneclick.ini), against the USB stand-in.
    /// </summary>
    public class ScriptTests
    {
        static readonly string Script = File.ReadAllText(Path.Combine(App.Dir, "TestScript.cs"));

        [Fact]
        public void TheInternalScriptUpgradesUnattendedAndExitsZero()
        {
            Assert.Equal(0, App.Run("-ini", "oneclick.ini", "-useinternalscript", "-programandexit"));
            Assert.Contains("Loaded NVR file: example.nvr\nWriting NVR...\nCompleted writing NVR\nRestarting unit...", App.Log);
            Assert.Contains("Device detected properly after update process.", App.Log);
        }

        [Fact]
        public void TheExternalScriptIsCompiledAndUpgradesUnattended()
        {
            Assert.Equal(0, App.Run("-ini", "oneclick.ini", "-programandexit"));
            Assert.Contains("Completed writing NVR", App.Log);
            Assert.EndsWith("Success\n", App.Log);
        }

        [Fact]
        public void AnIncompatiblePartNumberFailsWithTheScriptsCodeAndWritesNothing()
        {
            File.WriteAllText(Path.Combine(App.Dir, "wrongpn.ini"), File.ReadAllText(Path.Combine(App.Dir, "oneclick.ini")).Replace("CompatibleFW1=1234", "CompatibleFW1=FFFF"));
            Assert.Equal(25, App.Run("-ini", "wrongpn.ini", "-useinternalscript", "-programandexit"));
            Assert.Contains("Incompatible partnumber detected.  Partnumber found=12345678", App.Log);
            Assert.DoesNotContain("Writing NVR", App.Log);
        }

        [Fact]
        public void ANewSerialNumberKeepsTheShortRecordsHeader()
        {
            App.UserMode(Hex.UsbImage("serial.hex", 0xAB, 0xCD, 0x00, 0x01));
            global::ScriptEngine script = new global::ScriptEngine();
            typeof(global::ScriptEngine).GetField("Host", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(script, App.Form);
            App.Dialogs = f =>
            {
                f.Controls.OfType<TextBox>().First().Text = "abcdefghijklmnopqr";
                f.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            };
            // A header of 22 gives a record that ends 11 bytes after it.
            MethodInfo enter = typeof(global::ScriptEngine).GetMethod("EnterNewSerialNumber", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(App.Ui(() => (bool)enter.Invoke(script, new object[] { 16, 16 + 11 })));
            Assert.Equal(new short[] { 22, 3, 65, 74 }, new[] { App.Form.vpic.EEPROM[16], App.Form.vpic.EEPROM[17], App.Form.vpic.EEPROM[18], App.Form.vpic.EEPROM[27] });
        }

        [Fact]
        public void AScriptCompilesToAnIScriptAndOneWithErrorsToNull()
        {
            Scripting.ScriptEngine compiler = new Scripting.ScriptEngine(Path.Combine(App.Dir, "BootLoader.exe"));
            CompilerResults results;
            compiler.ScriptSource = Script;
            Assert.NotNull(compiler.CompileScript(out results));
            compiler.ScriptSource = Script.Replace("Host.tsClearDebug();", "Host.tsClearDebug()");
            Assert.Null(compiler.CompileScript(out results));
            Assert.Equal(1, results.Errors.Cast<CompilerError>().Count(e => !e.IsWarning));
        }

        [Fact]
        public void InDebugModeABrokenScriptOpensTheEditorWhichFixesIt()
        {
            string path = Path.Combine(App.Dir, "broken.cs");
            File.WriteAllText(path, Script.Replace("Host.tsClearDebug();", "Host.tsClearDebug()"));
            App.Form.DebugMode = true;
            lock (App.DialogsSeen) App.DialogsSeen.Clear();
            App.Dialogs = f => { };
            App.Ui(() => App.Form.LoadScript(path));
            App.Form.DebugMode = false;
            Assert.Contains("Script contains 1 error(s).", App.Messages);
            Assert.Null(App.Form.Script);
            Assert.StartsWith("frmScript:", App.DialogsSeen.Single());

            // The program's own editor, compiling against the program itself.
            Scripting.ScriptEngine compiler = new Scripting.ScriptEngine(Path.Combine(App.Dir, "BootLoader.exe"));
            string[] before = null, after = null;
            App.Dialogs = f =>
            {
                ListBox errors = App.AllControls(f).OfType<ListBox>().First();
                before = errors.Items.Cast<string>().ToArray();
                App.AllControls(f).OfType<TextBox>().First().Text = Script;
                App.AllControls(f).OfType<Button>().First(b => b.Text == "Save").PerformClick();
                after = errors.Items.Cast<string>().ToArray();
            };
            App.Ui(() => new Scripting.frmScript(compiler, path).ShowDialog());
            Assert.Matches("^Line [0-9]+: ", before.Single());
            Assert.Equal(new[] { "Compiled without errors." }, after);
            Assert.Equal(Script, File.ReadAllText(path));
        }
    }
}

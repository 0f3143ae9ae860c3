using System.CodeDom.Compiler;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Scripting
{
    /// <summary>
    /// Debug-mode script editor: the script file with its compile errors; Save writes the file and
    /// Compile checks the text again.
    /// </summary>
    public class frmScript : Form
    {
        private ScriptEngine Compiler;
        private string ScriptPath;
        private TextBox txtScript;
        private ListBox lstErrors;
        private Button btnSave;
        private Button btnCompile;

        public frmScript(ScriptEngine compiler, string path)
        {
            Compiler = compiler;
            ScriptPath = path;
            txtScript = new TextBox();
            txtScript.Multiline = true;
            txtScript.ScrollBars = ScrollBars.Both;
            txtScript.WordWrap = false;
            txtScript.AcceptsTab = true;
            txtScript.MaxLength = int.MaxValue;
            txtScript.Font = new Font(FontFamily.GenericMonospace, 9F);
            txtScript.Dock = DockStyle.Fill;
            txtScript.Text = File.ReadAllText(path);
            lstErrors = new ListBox();
            lstErrors.Dock = DockStyle.Bottom;
            lstErrors.Height = 120;
            btnSave = new Button();
            btnSave.Text = "Save";
            btnSave.Click += delegate { File.WriteAllText(ScriptPath, txtScript.Text); Compile(); };
            btnCompile = new Button();
            btnCompile.Text = "Compile";
            btnCompile.Click += delegate { Compile(); };
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Top;
            buttons.Height = 32;
            buttons.Controls.Add(btnSave);
            buttons.Controls.Add(btnCompile);
            Controls.Add(txtScript);
            Controls.Add(lstErrors);
            Controls.Add(buttons);
            ClientSize = new Size(800, 600);
            Text = "Script: " + path;
            Compile();
        }

        private void Compile()
        {
            CompilerResults results;
            Compiler.ScriptSource = txtScript.Text;
            Compiler.CompileScript(out results);
            lstErrors.Items.Clear();
            foreach (CompilerError error in results.Errors)
                if (!error.IsWarning)
                    lstErrors.Items.Add("Line " + error.Line + ": " + error.ErrorText);
            if (lstErrors.Items.Count == 0)
                lstErrors.Items.Add("Compiled without errors.");
        }
    }
}

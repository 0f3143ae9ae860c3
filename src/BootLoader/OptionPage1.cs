using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BootLoader
{
    /// <summary>
    /// NVR options of the connected SKU: shows its options file (MainForm.GetNvrOptionsFileName)
    /// for editing, and OK saves it.
    /// </summary>
    public class OptionPage1 : Form
    {
        private TextBox txtOptions;
        private Button btnOK;
        private string FileName;

        public OptionPage1()
        {
            FileName = MainForm.mfref.GetNvrOptionsFileName();
            txtOptions = new TextBox();
            txtOptions.Multiline = true;
            txtOptions.ScrollBars = ScrollBars.Vertical;
            txtOptions.Dock = DockStyle.Fill;
            txtOptions.ReadOnly = FileName.Length == 0;
            txtOptions.Text = FileName.Length == 0 ? "No SKU connected." : File.Exists(FileName) ? File.ReadAllText(FileName) : "";
            btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.Dock = DockStyle.Bottom;
            btnOK.Click += delegate
            {
                if (FileName.Length > 0) File.WriteAllText(FileName, txtOptions.Text);
                Close();
            };
            Controls.Add(txtOptions);
            Controls.Add(btnOK);
            ClientSize = new Size(360, 300);
            StartPosition = FormStartPosition.CenterParent;
            Text = "NVR Options " + Path.GetFileName(FileName);
        }
    }
}

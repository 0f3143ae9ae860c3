using System.Drawing;
using System.Windows.Forms;

namespace BootLoader
{
    /// <summary>
    /// Production test result after a write: a large PASS or FAIL.
    /// </summary>
    public class StatusForm : Form
    {
        private Label lblStatus;
        private Button btnOK;

        public StatusForm()
        {
            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Fill;
            lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            lblStatus.Font = new Font(FontFamily.GenericSansSerif, 48F, FontStyle.Bold);
            btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.Dock = DockStyle.Bottom;
            btnOK.DialogResult = DialogResult.OK;
            Controls.Add(lblStatus);
            Controls.Add(btnOK);
            AcceptButton = btnOK;
            ClientSize = new Size(300, 180);
            StartPosition = FormStartPosition.CenterParent;
            Text = "Production test";
        }

        public void Pass()
        {
            lblStatus.Text = "PASS";
            lblStatus.BackColor = Color.LimeGreen;
        }

        public void Fail()
        {
            lblStatus.Text = "FAIL";
            lblStatus.BackColor = Color.Red;
        }
    }
}

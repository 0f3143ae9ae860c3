using System.Drawing;
using System.Windows.Forms;

namespace BootLoader
{
    /// <summary>
    /// Asks for one line of text. InputResponse is empty when the dialog is cancelled.
    /// </summary>
    public class InputBoxDialog : Form
    {
        private Label lblPrompt;
        private TextBox txtInput;
        private Button btnOK;
        private Button btnCancel;

        public string FormPrompt { get { return lblPrompt.Text; } set { lblPrompt.Text = value; } }
        public string FormCaption { get { return Text; } set { Text = value; } }
        public string DefaultValue { get { return txtInput.Text; } set { txtInput.Text = value; } }
        public string InputResponse = "";

        public InputBoxDialog()
        {
            lblPrompt = new Label();
            lblPrompt.Location = new Point(8, 8);
            lblPrompt.Size = new Size(380, 48);
            lblPrompt.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtInput = new TextBox();
            txtInput.Location = new Point(8, 60);
            txtInput.Width = 380;
            txtInput.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            btnOK = new Button();
            btnOK.Text = "OK";
            btnOK.Location = new Point(232, 88);
            btnOK.Click += delegate { InputResponse = txtInput.Text; DialogResult = DialogResult.OK; };
            btnCancel = new Button();
            btnCancel.Text = "Cancel";
            btnCancel.Location = new Point(313, 88);
            btnCancel.DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { lblPrompt, txtInput, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
        }
    }
}

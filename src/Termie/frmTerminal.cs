using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using CommandLine.Utility;

namespace Termie
{
    /// <summary>
    /// Serial terminal on TermSettings.Port. With -autologin it answers the login name and password
    /// prompts; once the command prompt ("$ " or "$>") shows it sets Environment.ExitCode to 0 and,
    /// with -exitafterlogin, closes itself. Until then the exit code is 1.
    /// </summary>
    public class frmTerminal : Form
    {
        private SerialPort Port = new SerialPort();
        private TextBox txtReceived;
        private TextBox txtSend;
        private Timer tmrPoll;
        private bool AutoLogin;
        private bool ExitAfterLogin;
        private string Received = "";

        public frmTerminal(Arguments args)
        {
            AutoLogin = args.HasParameter("autologin");
            ExitAfterLogin = args.HasParameter("exitafterlogin");
            txtReceived = new TextBox();
            txtReceived.Multiline = true;
            txtReceived.ReadOnly = true;
            txtReceived.ScrollBars = ScrollBars.Vertical;
            txtReceived.Dock = DockStyle.Fill;
            txtReceived.Font = new Font(FontFamily.GenericMonospace, 9F);
            txtSend = new TextBox();
            txtSend.Dock = DockStyle.Bottom;
            txtSend.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Enter) return;
                Send(txtSend.Text);
                txtSend.Clear();
                e.SuppressKeyPress = true;
            };
            Controls.Add(txtReceived);
            Controls.Add(txtSend);
            ClientSize = new Size(560, 360);
            StartPosition = FormStartPosition.CenterParent;
            tmrPoll = new Timer();
            tmrPoll.Interval = 50;
            tmrPoll.Tick += delegate { Poll(); };
            Shown += delegate { OpenPort(); };
            FormClosed += delegate { tmrPoll.Stop(); if (Port.IsOpen) Port.Close(); };
            Environment.ExitCode = 1;
        }

        private void OpenPort()
        {
            Text = "Terminal " + TermSettings.Port.PortName;
            try
            {
                Port.PortName = TermSettings.Port.PortName;
                Port.BaudRate = TermSettings.Port.BaudRate;
                Port.DataBits = TermSettings.Port.DataBits;
                Port.Parity = TermSettings.Port.Parity;
                Port.StopBits = TermSettings.Port.StopBits;
                Port.Open();
                tmrPoll.Start();
                // Wakes the console so it shows its current prompt.
                if (AutoLogin) Send("");
            }
            catch (Exception ex)
            {
                txtReceived.AppendText("Unable to open " + Port.PortName + ": " + ex.Message + Environment.NewLine);
            }
        }

        private void Send(string line)
        {
            if (Port.IsOpen) Port.Write(line + "\r");
        }

        private void Poll()
        {
            if (!Port.IsOpen || Port.BytesToRead == 0) return;
            string text = Port.ReadExisting();
            txtReceived.AppendText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
            if (!AutoLogin) return;
            Received += text;
            string tail = Received.TrimEnd(' ').ToLower();
            if (tail.EndsWith("login:") || tail.EndsWith("user name:") || tail.EndsWith("username:"))
            {
                Received = "";
                Send(TermSettings.LoginName);
            }
            else if (tail.EndsWith("password:"))
            {
                Received = "";
                Send(TermSettings.LoginPassword);
            }
            else if (Received.EndsWith("$ ") || Received.EndsWith("$>"))
            {
                Received = "";
                Environment.ExitCode = 0;
                if (ExitAfterLogin) Close();
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CommandLine.Utility;
using Xunit;

namespace BootLoader.Tests
{
    /// <summary>
    /// Through the SNMP card stand-in on COM5: the terminal's auto-login and the upgrade through
    /// the card's passthrough.
    /// </summary>
    public class SnmpTests
    {
        static readonly Process Card = App.StartSerialUnit("-snmp 5");

        // Lets the terminal run until it closes itself, or for at most ten seconds.
        static readonly Action<Form> RunTerminal = f =>
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (f.Visible && sw.ElapsedMilliseconds < 10000) { Application.DoEvents(); Thread.Sleep(20); }
        };

        static bool Passthrough { get { return App.Ui(() => ((CheckBox)App.Form.Controls.Find("cbxSNMPCardRS232Passthrough", true)[0]).Checked); } }

        [Fact]
        public void TheTerminalLogsInAndClosesItself()
        {
            Assert.False(Card.HasExited);
            Termie.TermSettings.Port.PortName = "COM5";
            App.Dialogs = RunTerminal;
            App.Ui(() => new Termie.frmTerminal(new Arguments(new[] { "-autologin", "-exitafterlogin" })).ShowDialog());
            Assert.Equal(0, Environment.ExitCode);
        }

        [Fact]
        public void UpgradesThroughTheCardsPassthrough()
        {
            App.Ui(() => App.Form.txtComPort.Text = "5");
            App.Dialogs = RunTerminal;
            App.Ui(() => App.Form.btnConnectToSNMP_Click(null, null));
            Assert.True(Passthrough);
            try
            {
                App.BootMode(Hex.Image("snmp.hex", new[] { 0x55, 0x66, 0x77, 0x88 }, Hex.RS232, 1, Hex.USB, 0, Hex.EndProgMemory, 0x5FFF, Hex.StartProgMem, 0x5F00));
                App.Ui(() => App.Form.btnWrite_Click(null, null));
                Assert.True(App.WaitFor(() => App.Message.StartsWith("Write "), 60000), App.Message);
                Assert.Equal("Write Complete", App.Message);
                App.Ui(() => App.Form.btnReset_Click(null, null));
                Assert.True(App.WaitFor(() => App.Status == "Device found: Firmware=55667788", 30000), App.Status);
            }
            finally
            {
                App.Ui(() => ((CheckBox)App.Form.Controls.Find("cbxSNMPCardRS232Passthrough", true)[0]).Checked = false);
            }
        }

        [Fact]
        public void WithoutACardTheTerminalClosedByHandLeavesPassthroughOff()
        {
            App.Ui(() => App.Form.txtComPort.Text = "6");
            App.Dialogs = f => { };
            App.Ui(() => App.Form.btnConnectToSNMP_Click(null, null));
            Assert.NotEqual(0, Environment.ExitCode);
            Assert.False(Passthrough);
        }

        [Fact]
        public void PassthroughRepliesEndAtThePromptAndNeedIt()
        {
            RS232Comm port = new RS232Comm();
            port.SNMPPassthrough = true;
            using (Rs232Tests.Pty pty = new Rs232Tests.Pty(Path.Combine(App.Dir, "COM9")))
            {
                string data = "0102";
                pty.Reply = myUtils.ASCIIStringToHexString("PASSTHROUGH 0102 250\r\n0F0F04\r\n\r\n$>");
                Assert.True(port.SendGetRs232Hex("COM9", "57600", 400, ref data));
                Assert.Equal("0F0F04", data);
                Assert.Equal(myUtils.ASCIIStringToHexString("PASSTHROUGH 0102 250\r"), pty.Request);
                data = "0102";
                pty.Reply = myUtils.ASCIIStringToHexString("PASSTHROUGH 0102 250\r\nNo reply");
                Assert.False(port.SendGetRs232Hex("COM9", "57600", 400, ref data));
            }
        }
    }
}

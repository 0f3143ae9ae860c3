using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace BootLoader.Tests
{
    /// <summary>
    /// Finding, bootloading, writing, reading and erasing over RS232, through the main window against the serial stand-in on COM7.
    /// </summary>
    public class Rs232Tests
    {
        static readonly string Image = Hex.Image("rs232.hex", new[] { 0xAB, 0xCD, 0x00, 0x01 }, Hex.RS232, 1, Hex.USB, 0, Hex.Slave, 1);
        static readonly Process Unit = App.StartSerialUnit("7");

        static void Rs232()
        {
            Assert.False(Unit.HasExited);
            App.Ui(() => App.Form.txtComPort.Text = "7");
        }

        [Fact]
        public void FindsTheUnitEntersBootloadModeAndRestarts()
        {
            Rs232();
            App.UserMode(Image);
            Assert.True(App.Ui(() => App.Form.radioRs232.Checked));
            Assert.Matches("^Device found: Firmware=[0-9A-F]{8}$", App.Status);
            App.BootMode(Image);
            Assert.Equal("Bootloader version: 1.10", App.Ui(() => App.Form.lblBootloaderVersion.Text));
            App.Ui(() => App.Form.btnReset_Click(null, null));
            Assert.True(App.WaitFor(() => App.Status.StartsWith("Device found")), App.Status);
        }

        [Fact]
        public void WritesReadsAndErases()
        {
            Rs232();
            // Only 0x400 to 0x7FF is written, which keeps the test short.
            App.BootMode(Hex.Image("rs232short.hex", new[] { 1, 2, 3, 4 }, Hex.RS232, 1, Hex.USB, 0, Hex.EndProgMemory, 0x7FF));
            App.Ui(() => App.Form.btnWrite_Click(null, null));
            Assert.True(App.WaitFor(() => App.Message.StartsWith("Write "), 120000), App.Message);
            Assert.Equal("Write Complete", App.Message);
            App.Ui(() => App.Form.btnRead_Click(null, null));
            Assert.True(App.WaitFor(() => App.Message.StartsWith("Read "), 60000), App.Message);
            Assert.Contains("[00400]00 07 0E 15", App.Memory);
            Assert.True(App.WaitFor(() => App.Status == "Ready."), App.Status);
            App.Ui(() => App.Form.btnErase_Click(null, null));
            Assert.True(App.WaitFor(() => App.Message == "Erased", 60000), App.Message);
            App.Ui(() => App.Form.btnReset_Click(null, null));
            Assert.True(App.WaitFor(() => App.Status == "Device found: Firmware=E6E6E6E6"), App.Status);
        }

        [Fact]
        public void UserAndBootModeNvrBytesIncludingFrameCharacters()
        {
            Rs232();
            App.UserMode(Image);
            byte value = 0, ram = 0;
            // 0x0F, 0x05 and 0x04 are STX, DLE and ETX of the bootloader's frames.
            Assert.True(App.Ui(() => App.Form.tsWritePassword() && App.Form.tsWriteNVRByteWithVerify(0x0F, 0x05) && App.Form.tsWriteRamByte(20, 0x04)));
            Assert.True(App.Form.tsReadRamByte(20, out ram));
            Assert.Equal(0x04, ram);
            App.BootMode(Image);
            App.Ui(() => App.Form.tsStopDeviceConnectionThread());
            Assert.True(App.Form.booti.ReadNvrByte(0x0F, out value));
            Assert.True(App.Form.booti.WriteNvrByte(0x04, 0x0F));
            Assert.True(App.Form.tsBootModeReadNVRByte(0x04, out ram));
            App.Ui(() => App.Form.tsStartDeviceConnectionThread());
            Assert.Equal(new byte[] { 0x05, 0x0F }, new[] { value, ram });
        }

        [Fact]
        public void ConnectsToASlaveAndAnEmptyEntryChangesNothing()
        {
            Rs232();
            App.UserMode(Image);
            Assert.True(App.Ui(() => App.Form.btnConnectToSlave.Visible));
            App.Ui(() => App.Form.Controls.Find("lblMessage", true)[0].Text = "");
            App.Dialogs = f => { };
            App.Ui(() => App.Form.btnConnectToSlave_Click(null, null));
            Assert.Equal("", App.Message);
            Assert.StartsWith("Device found", App.Status);

            App.Dialogs = f => { f.Controls.OfType<System.Windows.Forms.TextBox>().First().Text = "2"; f.Controls.OfType<System.Windows.Forms.Button>().First(b => b.Text == "OK").PerformClick(); };
            App.Ui(() => App.Form.btnConnectToSlave_Click(null, null));
            Assert.Equal("Sent Connect To Slave command.", App.Message);
            Assert.True(App.WaitFor(() => App.Status == "Ready." && App.Ui(() => App.Form.lblNvrId.Text).EndsWith(" Passthrough Slave 2")), App.Ui(() => App.Form.lblNvrId.Text));
            // Back to the unit itself.
            App.UserMode(Image);
            App.Ui(() => App.Form.tsConnectToSlave(0));
        }

        [Fact]
        public void ReportRepliesWithAWrongLevelIdOrChecksumAreRefused()
        {
            RS232Comm port = new RS232Comm();
            UserRS232 user = new UserRS232(port, "COM8", "2400", 200, App.Form);
            string value;
            using (Pty pty = new Pty(Path.Combine(App.Dir, "COM8")))
            {
                Assert.False(user.GetReport(0x51, out value));
                Assert.Equal("-1", value);
                string data = "08";
                Assert.False(port.SendGetRs232Hex("COM8", "2400", 200, ref data));
                foreach (string reply in new[] { "7E04025106DB", "7E05025206DD", "7E0502510600" })
                {
                    pty.Reply = reply;
                    Assert.False(user.GetReport(0x51, out value), reply);
                }
                pty.Reply = "7E05025106DC";
                Assert.True(user.GetReport(0x51, out value));
                Assert.Equal("06", value);
                Assert.Equal("7E030151D3", pty.Request);
            }
        }

        /// <summary>A pseudo-terminal linked at a COM path that answers each request with Reply.</summary>
        internal sealed class Pty : IDisposable
        {
            [DllImport("libc")] static extern int posix_openpt(int flags);
            [DllImport("libc")] static extern int grantpt(int fd);
            [DllImport("libc")] static extern int unlockpt(int fd);
            [DllImport("libc")] static extern IntPtr ptsname(int fd);
            [DllImport("libc")] static extern int open(string path, int flags);
            [DllImport("libc")] static extern int read(int fd, byte[] buffer, int count);
            [DllImport("libc")] static extern int write(int fd, byte[] buffer, int count);
            [DllImport("libc")] static extern int close(int fd);
            [DllImport("libc")] static extern int symlink(string target, string path);

            readonly int master, slave;
            readonly string link;
            public volatile string Reply = "", Request = "";

            public Pty(string path)
            {
                master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
                grantpt(master);
                unlockpt(master);
                string name = Marshal.PtrToStringAnsi(ptsname(master));
                slave = open(name, 0x102);
                File.Delete(path);
                symlink(name, path);
                link = path;
                new Thread(Answer) { IsBackground = true }.Start();
            }

            void Answer()
            {
                byte[] buffer = new byte[256];
                int n;
                while ((n = read(master, buffer, buffer.Length)) > 0)
                {
                    Request = string.Concat(buffer.Take(n).Select(b => b.ToString("X2")));
                    byte[] reply = myUtils.HexStringToByteArray(Reply);
                    write(master, reply, reply.Length);
                }
            }

            public void Dispose()
            {
                File.Delete(link);
                close(slave);
                close(master);
            }
        }
    }
}

/*
 * Tests that drive the main window's button handlers and ts-prefixed methods on its UI thread
 * through App.Ui, then poll App.Message or App.Status with App.WaitFor until the unit answers.
 * Each test first sets the unit to user or bootload mode with an image, because all of them share
 * one App.Form and one connected unit. Calls that go straight to the form's booti object are
 * wrapped in a stop and restart of the device connection thread. DialogsSeen is cleared under its
 * own lock so that a dialog from an earlier test cannot satisfy a later wait.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using Xunit;

namespace BootLoader.Tests
{
    /// <summary>
    /// Finding, bootloading, writing, reading and erasing over USB, through the main window against the stand-in unit.
    /// </summary>
    public class UsbTests
    {
        /// <summary>
        /// Built once and shared by most tests; the firmware status shown after a write of pn1.hex
        /// suggests its last two bytes become the low half of that value.
        /// </summary>
        static readonly string Image = Hex.UsbImage("usb.hex", 0xAB, 0xCD, 0x00, 0x01);

        /// <summary>
        /// Waits only for the "Write " prefix, so both success and failure texts end the wait;
        /// callers assert the exact message themselves.
        /// </summary>
        static void Write(string image)
        {
            App.BootMode(image);
            App.Ui(() => App.Form.btnWrite_Click(null, null));
            Assert.True(App.WaitFor(() => App.Message.StartsWith("Write ")), App.Message);
        }

        /// <summary>
        /// A second wait follows the message, because the read only counts as settled once the
        /// status is back to "Ready.".
        /// </summary>
        static void Read()
        {
            App.Ui(() => App.Form.btnRead_Click(null, null));
            Assert.True(App.WaitFor(() => App.Message.StartsWith("Read ")), App.Message);
            // Showing what was read reopens the image and so finds the unit again.
            Assert.True(App.WaitFor(() => App.Status == "Ready."), App.Status);
        }

        [Fact]
        public void FindsTheUnitAndEntersBootloadMode()
        {
            App.UserMode(Image);
            // In user mode the firmware value must be exactly eight uppercase hex digits.
            Assert.Matches("^Device found: Firmware=[0-9A-F]{8}$", App.Status);
            App.BootMode(Image);
            Assert.Equal("Bootloader version: 1.10", App.Ui(() => App.Form.lblBootloaderVersion.Text));
            Assert.Matches("^NVR ID=.{8}$", App.Ui(() => App.Form.lblNvrId.Text));
        }

        /// <summary>
        /// External entry point, called with a code before the button click and again afterwards.
        /// </summary>
        [DllImport("kernel32")]
        static extern void UnitPowerMode(int code);

        [Fact]
        public void BootloadModeIsRefusedOnBatteryAndLine()
        {
            // Each code must be refused, so the status still starts with "Device found"
            // afterwards; 0x06 is set again before the check so the next pass and later tests
            // start alike.
            foreach (int mode in new[] { 0x01, 0x00 })
            {
                App.UserMode(Image);
                UnitPowerMode(mode);
                App.Ui(() => App.Form.btnEnterBootload_Click(null, null));
                UnitPowerMode(0x06);
                Assert.StartsWith("Device found", App.Status);
            }
            // Both refusal texts must have appeared across the loop, in either order.
            Assert.Contains("Firmware cannot be upgraded while unit is on battery mode.  Plug unit into AC and retry.", App.Messages);
            Assert.Contains("Firmware cannot be upgraded while unit is in line mode.  Press on/off button and retry.", App.Messages);
            // The poller runs again after a refusal and notices the unit leave user mode.
            hid_interface other = new hid_interface(new List<ushort>(), new List<ushort> { 0x09AE }, false, App.Form);
            // A second hid_interface with 0x09AE in its second list reaches the same unit and
            // switches it to bootload mode behind the form's back.
            Assert.True(other.FindUSBDevice());
            other.EnterBootloadMode(false);
            Assert.True(App.WaitFor(() => App.Status == "Ready."), App.Status);
        }

        [Fact]
        public void WritePassesAndRestartShowsTheNewPartNumber()
        {
            // Without this clear, a PASS dialog from an earlier test could satisfy the wait below.
            lock (App.DialogsSeen) App.DialogsSeen.Clear();
            Write(Hex.UsbImage("pn1.hex", 0xAB, 0xCD, 0x12, 0x34));
            Assert.Equal("Write Complete", App.Message);
            Assert.True(App.WaitFor(() => App.DialogsSeen.Contains("StatusForm:PASS|OK")));
            App.Ui(() => App.Form.btnReset_Click(null, null));
            // The firmware value joins the image's bytes: 0xAB, 0xCD, 0x12, 0x34 give ABCD1234.
            Assert.True(App.WaitFor(() => App.Status == "Device found: Firmware=ABCD1234"), App.Status);
        }

        [Fact]
        public void ReadShowsWhatWasWrittenAndEraseBlanksIt()
        {
            Write(Image);
            Read();
            Assert.Equal("Read Complete", App.Message);
            // The Image written earlier puts 00 07 0E 15 at 0x400, and the erase must turn it into
            // FF FF FF FF.
            Assert.Contains("[00400]00 07 0E 15", App.Memory);
            App.Ui(() => App.Form.btnErase_Click(null, null));
            Assert.True(App.WaitFor(() => App.Message == "Erased"), App.Message);
            Read();
            Assert.Contains("[00400]FF FF FF FF", App.Memory);
        }

        [Fact]
        public void AVerifyMismatchFailsTheWrite()
        {
            // The unit's bootloader never overwrites its own block below 0x400. The second image's
            // packet ends in the config ignore region, but its mismatch lies before it.
            string path = Hex.Image("boot.hex", new[] { 1, 2, 3, 4 }, Hex.USB, 1, Hex.RS232, 0, Hex.StartProgMem, 0);
            // The record for 0x0000 is inserted after the first line; because that block is never
            // overwritten, the verify reads back something other than 0x12 0x34.
            List<string> lines = File.ReadAllLines(path).ToList();
            lines.Insert(1, Hex.Record(0x0000, 0, 0x12, 0x34));
            File.WriteAllLines(path, lines);
            lock (App.DialogsSeen) App.DialogsSeen.Clear();
            Write(path);
            Assert.Equal("Write Failed Mismatch.", App.Message);
            Assert.True(App.WaitFor(() => App.DialogsSeen.Contains("StatusForm:FAIL|OK")));

            path = Hex.Image("ignore.hex", new[] { 1, 2, 3, 4 }, Hex.USB, 1, Hex.RS232, 0, Hex.StartProgMem, 0, Hex.ConfigBytesInFlash, 1, Hex.ConfigBytesAddress, 0x3F8);
            lines = File.ReadAllLines(path).ToList();
            // Two bytes at 0x3F0 end before the config address 0x3F8, so the mismatch falls
            // outside the region the verify ignores.
            lines.Insert(1, Hex.Record(0x03F0, 0, 0x12, 0x34));
            File.WriteAllLines(path, lines);
            Write(path);
            Assert.Equal("Write Failed Mismatch.", App.Message);
        }

        [Fact]
        public void EraseSkipsTheNonEraseRange()
        {
            Write(Image);
            // The range 0x400..0x43F survives the erase, so 0x400 still holds the written bytes
            // while 0x440, just past the range, reads FF.
            App.BootMode(Hex.Image("nonerase.hex", new[] { 1, 2, 3, 4 }, Hex.USB, 1, Hex.RS232, 0, Hex.StartNonErase, 0x400, Hex.EndNonErase, 0x43F));
            App.Ui(() => App.Form.btnErase_Click(null, null));
            Assert.True(App.WaitFor(() => App.Message == "Erased"), App.Message);
            Read();
            Assert.Contains("[00400]00 07 0E 15", App.Memory);
            Assert.Contains("[00440]FF FF FF FF", App.Memory);

            // Writing the NVR as well still leaves the range alone.
            string path = Hex.Image("nonerase2.hex", new[] { 1, 2, 3, 4 }, Hex.USB, 1, Hex.RS232, 0, Hex.StartNonErase, 0x400, Hex.EndNonErase, 0x43F);
            List<string> lines = File.ReadAllLines(path).ToList();
            // The second line becomes a record that puts 0x55 at 0x400; reading back 00 07 0E 15
            // shows the range was not written.
            lines[1] = Hex.Record(0x0400, 0, 0x55, 0x55, 0x55, 0x55);
            File.WriteAllLines(path, lines);
            App.Ui(() => App.Form.cbxEEPROM.Checked = true);
            Write(path);
            Assert.Equal("Write Complete", App.Message);
            Read();
            Assert.Contains("[00400]00 07 0E 15", App.Memory);
        }

        [Fact]
        public void AnImageWithoutProgramMemoryWritesOnlyItsNvr()
        {
            App.BootMode(Image);
            // The VirtualPIC is filled from the image, then its program memory is dropped so only
            // the NVR is marked for writing.
            VirtualPIC pic = new VirtualPIC(VirtualPIC.ChipType.PIC18F4455);
            new HexInterpreter(Image).ReadHEX(pic);
            pic.ProgMem = null;
            pic.WriteEEPROM = true;
            // The connection thread is stopped so the direct booti.Write does not share the link
            // with the poller; finally restarts it even if the assert fails.
            App.Ui(() => { App.Form.cbxProgram.Checked = false; App.Form.tsStopDeviceConnectionThread(); });
            try
            {
                Assert.Equal(1u, App.Form.booti.Write(ref pic));
            }
            finally
            {
                App.Ui(() => { App.Form.cbxProgram.Checked = true; App.Form.tsStartDeviceConnectionThread(); });
            }
        }

        [Fact]
        public void TheSearchHonoursTheVendorWildcardAndTheProductCheck()
        {
            App.UserMode(Image);
            // The search uses the same first list each time: 0x1234 alone finds nothing, adding
            // 65535 finds the unit, and with the flag set only 0x3016 in the first list succeeds.
            Assert.False(new hid_interface(new List<ushort> { 8 }, new List<ushort> { 0x1234 }, false, App.Form).FindUSBDevice());
            Assert.True(new hid_interface(new List<ushort> { 8 }, new List<ushort> { 0x1234, 65535 }, false, App.Form).FindUSBDevice());
            Assert.False(new hid_interface(new List<ushort> { 8 }, new List<ushort> { 0x09AE }, true, App.Form).FindUSBDevice());
            Assert.True(new hid_interface(new List<ushort> { 0x3016 }, new List<ushort> { 0x09AE }, true, App.Form).FindUSBDevice());
        }

        [Fact]
        public void ALostUnitIsNoticed()
        {
            App.UserMode(Image);
            hid_interface other = new hid_interface(new List<ushort>(), new List<ushort> { 0x09AE }, false, App.Form);
            Assert.True(other.FindUSBDevice());
            other.EnterBootloadMode(false);
            // The second interface loses the unit at once, and the form's poller then settles on
            // "Ready.".
            Assert.False(other.VerifyStillConnected());
            Assert.True(App.WaitFor(() => App.Status == "Ready."), App.Status);
        }

        [Fact]
        public void UserModeNvrWritesNeedThePasswordAndReadBackInBootloadMode()
        {
            // A restart drops the password.
            App.BootMode(Image);
            App.UserMode(Image);
            // In user mode a plain NVR write fails until the password has been sent.
            Assert.False(App.Ui(() => App.Form.tsWriteNvrByte(16, 1)));
            string nvr = Path.Combine(App.Dir, "user.nvr");
            // After the "N" header line, each tab-separated row writes values 171 and 52 to
            // addresses 16 and 17; these come back later as first and second.
            File.WriteAllText(nvr, "N\n0\t16\t171\n0\t17\t52\n");
            Assert.True(App.Ui(() => App.Form.tsWritePassword() && App.Form.tsOpenNVRFile(nvr) && App.Form.tsWriteNVRInVPIC()));
            App.BootMode(Image);
            byte first = 0, second = 0;
            // The poller is stopped so the bootload-mode reads and the write to address 18 run off
            // the UI thread without competing for the device.
            App.Ui(() => App.Form.tsStopDeviceConnectionThread());
            Assert.True(App.Form.tsBootModeReadNVRByte(16, out first) && App.Form.booti.ReadNvrByte(17, out second));
            Assert.True(App.Form.booti.WriteNvrByte(18, 99));
            App.Ui(() => App.Form.tsStartDeviceConnectionThread());
            Assert.Equal(new byte[] { 171, 52 }, new[] { first, second });
        }

        [Fact]
        public void UserModeRamPagesAndReports()
        {
            App.UserMode(Image);
            byte ram;
            byte[] page;
            int mode;
            Assert.True(App.Ui(() => App.Form.tsWritePassword() && App.Form.tsWriteRamByte(20, 0x42)));
            Assert.True(App.Form.tsReadRamByte(20, out ram));
            Assert.Equal(0x42, ram);
            // Page write is switched on only for this call, and the page read afterwards must
            // return the same four bytes from address 32.
            App.Form.UseNVRPageWrite = true;
            Assert.True(App.Ui(() => App.Form.tsPageWriteNVRWithVerify(32, new byte[] { 1, 2, 3, 4 })));
            App.Form.UseNVRPageWrite = false;
            Assert.True(App.Form.tsPageReadNvr(32, out page));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, page);
            // Report 0x51 answers 6, while an unknown report 0x77 returns false and sets mode to
            // -1.
            Assert.True(App.Form.tsGetReport(0x51, out mode));
            Assert.Equal(6, mode);
            Assert.False(App.Form.tsGetReport(0x77, out mode));
            Assert.Equal(-1, mode);
        }
    }
}

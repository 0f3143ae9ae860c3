/*
 * Implements a USB HID bootloader client on top of an hid_interface device handle. FindDevice
 * inspects the HID report capabilities and sets the shared mode flags: control (feature) transfers
 * or plain input reports, report IDs, AMP framing and BytesPerWrite. Every later call depends on
 * those flags, so it must run first. The high-level operations (version, NVR id, NVR byte read and
 * write, reset) call EasyBootCommand, which builds a per-command payload with the address bytes in
 * low-to-high order. Each command then passes down through EasyCommand (header), SendReceivePacket
 * (AMP checksum, send and read), PacketToDevice (report sizing and report ID) and PacketFromDevice
 * (polling, AMP filtering and dropping the report ID byte). A status of 1u means success at every
 * level.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

namespace BootLoader
{
    /// <summary>
    /// UseAmpPacket, BytesPerWrite, DeviceLayer and DeviceAddress are not declared in this class
    /// and are inherited from BootloaderBase; FindDevice sets the first two, and EasyCommand reads
    /// the last two when it builds AMP headers.
    /// </summary>
    public class BootloaderHID : BootloaderBase
    {
        // Handle to HID bootloader class.
        hid_interface myUsbHidDev;

        internal const String ModuleName = "hid_interface";

        /// <summary>
        /// Set by FindDevice. When true in control-transfer mode, PacketToDevice overwrites byte 0
        /// of each outgoing buffer with a report ID (0x01/0x02 non-AMP, 0xAF/0xB0 AMP), and
        /// PacketFromDevice presets byte 0 of the input buffer to the expected response ID.
        /// </summary>
        bool UseReportIDs = false;

        #region Constructors
        ////////////////////////////////////////////////////
        // BootloaderHID()
        //
        // Constructor for the HID-based usb bootloader client.
        // The Vendor ID and Product ID must be supplied to open the proper
        // Bootloader device.
        ////////////////////////////////////////////////////
        public BootloaderHID(List<ushort> MyProductID_passed, List<ushort> MyVendorID_passed, bool CheckPID_passed, MainForm mfref_passed)
        {
            // All device I/O in this class goes through this single instance, including the
            // transfer-mode flag and the report capabilities read in FindDevice and EasyCommand.
            myUsbHidDev = new hid_interface(MyProductID_passed, MyVendorID_passed, CheckPID_passed, mfref_passed);
        }

        #endregion


        #region Overrides
        public override void Dispose()
        {

        }

        public override bool VerifyStillConnected()
        {
            double Version = 0;
            bool PassThroughSlave = false;
            bool bSuccess = false;
            // The USB-level presence check comes first. Only a device that answers READ_VERSION
            // counts as connected, and up to three attempts are made, stopping at the first
            // success; the version values read are discarded.
            if (myUsbHidDev.VerifyUSBStillConnected())
            {
                bSuccess = ReadVersionNumber(ref Version, ref PassThroughSlave);
                if (!bSuccess)
                    bSuccess = ReadVersionNumber(ref Version, ref PassThroughSlave);
                if (!bSuccess)
                    bSuccess = ReadVersionNumber(ref Version, ref PassThroughSlave);
            }
            return bSuccess;
        }


        public override uint ResetBootloader()
        {

            byte[] commanddataout = null;
            uint commandstatus;
            BootCommands CMD;
            // The reset command code depends on the framing chosen by FindDevice. The length of 1
            // is not used on the reset path, which always sends a data length of 0 and copies no
            // response bytes.
            if (UseAmpPacket)
                CMD = BootCommands.RESETAMP;
            else
                CMD = BootCommands.RESETOLD;

            commandstatus = EasyBootCommand(CMD, 1, null, null, ref commanddataout, false);

            return commandstatus;
        }

        public override bool ReadVersionNumber(ref double VersionNumber, ref bool DeviceIsPassthroughSlave)
        {
            uint commandstatus;
            double tempval;
            byte[] commanddataout = null;
            byte[] addressarray = null;

            // Requests two response bytes: byte 0 holds the fractional part and byte 1 the whole
            // part of the version.
            commandstatus = EasyBootCommand(BootCommands.READ_VERSION, 2, addressarray, addressarray, ref commanddataout, false);

            // The shown code never sets the pass-through flag to anything but false.
            DeviceIsPassthroughSlave = false;

            if (commandstatus == 1u)
            {
                // Worked examples: bytes {5, 2} give 0.05, so version 2.05; bytes {25, 1} give
                // 0.25, so version 1.25; bytes {150, 3} give 1.5, which the divide by ten turns
                // into 0.15, so version 3.15.
                tempval = (double)commanddataout[0] / 100.0;

                if (tempval >= 1.0)
                    tempval /= 10.0;

                VersionNumber = commanddataout[1] + tempval;

                return true;
            }
            else
            {
                // On failure, -1 is the version sentinel and false the result.
                VersionNumber = -1;
                return false;
            }
        }

        public override bool ReadNvrId(ref String nvrid)
        {
            uint commandstatus;
            byte[] commanddataout = null;
            byte[] addressarray = null;
            byte[] tempval = new byte[8];


            nvrid = null;  //ERROR return
            // The identifier is always read as exactly 8 bytes. EasyBootCommand already returns
            // failure when fewer than 8 bytes arrive.
            commandstatus = EasyBootCommand(BootCommands.READ_NVRID, 8, addressarray, addressarray, ref commanddataout, false);
            if (commandstatus == 1u)
            {
                for (int i = 0; i < 8; i++)
                    tempval[i] = commanddataout[i];

                System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
                // ASCIIEncoding turns any byte above 0x7F into '?', and zero bytes stay in the
                // string as '\0' characters, so the result is always 8 characters long.
                nvrid = enc.GetString(tempval);
                return true;
            }
            else
            {
                nvrid = null;
                return false;
            }
        }

        public override bool ReadNvrByte(short address, out byte NvrByte)
        {
            // Builds the three-byte address array used everywhere in this class: index 0 is the
            // upper byte, 1 the middle and 2 the lower. The upper byte is always 0 because a short
            // covers only 16 bits.
            byte[] tempaddress = new byte[3];
            NvrByte = 0;
            // Upper Address
            tempaddress[0] = 0x00;
            // Middle Address          
            tempaddress[1] = Convert.ToByte(((address/0x100) % 0x100));
            // Lower Address
            tempaddress[2] = Convert.ToByte(address % 0x100);

            return (ReadNvrByte(tempaddress, ref NvrByte));
        }
        public override bool ReadNvrByte(byte[] address, ref byte NvrByte)
        {
            uint commandstatus;
            byte[] commanddataout = null;
            byte[] addressarray = null;
            byte[] tempbyte = new byte[1];


            NvrByte = 0;
            // READ_EEDATA with length 1 returns the single byte at the address. No separate
            // response buffer is needed because the address array itself is passed.
            commandstatus = EasyBootCommand(BootloaderBase.BootCommands.READ_EEDATA, 1, address, addressarray, ref commanddataout, false);
            if (commandstatus == 1u)
            {
                    tempbyte[0] = commanddataout[0];
                    NvrByte = tempbyte[0];
                    return true;
            }
            else
            {
                NvrByte = 0;
                return false;
            }
        }

        /// <summary>
        /// Uses the same address split as the short overload of ReadNvrByte and wraps the value in
        /// a one-element array, so the write payload carries exactly one data byte.
        /// </summary>
        public override bool WriteNvrByte(short address, byte NvrByte)
        {
            byte[] tempaddress = new byte[3];
            byte[] tempbyte = new byte[1];
            // Upper Address
            tempaddress[0] = 0x00;
            // Middle Address          
            tempaddress[1] = Convert.ToByte(((address / 0x100) % 0x100));
            // Lower Address
            tempaddress[2] = Convert.ToByte(address % 0x100);
            tempbyte[0] = NvrByte;
            return (WriteNvrByte(tempaddress, tempbyte));
        }

        public override bool WriteNvrByte(byte[] address, byte[] NvrByte)
        {
            bool bRetVal;
            uint commandstatus;
            byte[] commanddataout = null;
            byte[] tempbyte = new byte[1];


            // The length of the NvrByte array becomes the count byte in the non-AMP payload, and
            // its contents follow the address bytes.
            commandstatus = EasyBootCommand(BootloaderBase.BootCommands.WRITE_EEDATA, 1, address, NvrByte, ref commanddataout, false);
            if (commandstatus == 1u)
                bRetVal = true;
            else
                bRetVal = false;

            return bRetVal;
        }

        // Device Control Functions
        public override bool FindDevice()
        {
            // Clearing UseAmpPacket first stops a previous detection's framing from carrying over
            // into the version check below.
            bool success = myUsbHidDev.FindUSBDevice();
            UseAmpPacket = false;
            if (success)
            {
                myUsbHidDev.UseControlTransfers = true;
                // Product ID 8 uses interrupt input reports only when the input report is exactly
                // 64 bytes long; every other device, and product 8 with any other length, uses
                // control (feature) transfers.
                if (myUsbHidDev.DeviceAttributes.ProductID == 8)
                {
                    myUsbHidDev.UseControlTransfers = false;
                    if (myUsbHidDev.Capabilities.InputReportByteLength != 64)
                    {
                        myUsbHidDev.UseControlTransfers = true;
                    }
                }

                if (myUsbHidDev.UseControlTransfers)
                {
                    // More than one feature value capability means report IDs are in use. The
                    // feature report length then selects the write size: 141 bytes means 128-byte
                    // writes with AMP framing, 135 or 137 means 128, and 73 means 64.
                    if (myUsbHidDev.Capabilities.NumberFeatureValueCaps > 1)
                    {
                        if (myUsbHidDev.Capabilities.FeatureReportByteLength == (ushort)141)
                        {
                            BytesPerWrite = 128;
                            UseAmpPacket = true;
                        }
                        else if (myUsbHidDev.Capabilities.FeatureReportByteLength == 135 || myUsbHidDev.Capabilities.FeatureReportByteLength == 137)
                            BytesPerWrite = 128;
                        else if (myUsbHidDev.Capabilities.FeatureReportByteLength == 73)
                            BytesPerWrite = 64;
                        else
                        {
                            // For any other feature report length, detection fails at once. It
                            // returns before DeviceDetected is set or a version round trip is
                            // tried.
                            BytesPerWrite = (ushort)64;
                            UseReportIDs = true;
                            return false;
                        }
                        UseReportIDs = true;
                    }
                    else
                    {
                        UseReportIDs = false;
                        // A single feature value capability means there are no report IDs, and
                        // writes of 32 bytes are used.
                        BytesPerWrite = (ushort)32;
                    }
                }
                else
                {
                    BytesPerWrite = (ushort)32;
                    UseReportIDs = false;
                }
            }
            // The final result comes from the READ_VERSION round trip, not from FindUSBDevice.
            // DeviceDetected is set before the check and cleared again if the check fails.
            myUsbHidDev.DeviceDetected = true;

            bool status = VerifyStillConnected();

            if (!status)
                myUsbHidDev.DeviceDetected = false;

            return status;
            
        }

        // Generic send and receive command
        // SuppressRead is used to just send a command and not read the response.
        public override uint EasyBootCommand(BootCommands CMD, byte length, byte[] address, byte[] data, ref byte[] dataout, bool SuppressRead)
        {
            byte[] firmwaredata = null;
            byte[] receiveddata = null;

            uint status = 0;
            int tempdatalength = 0;
            int templength = length;
            int i;

            // Write payloads, non-AMP: [count, low, middle, high, data...], and templength becomes
            // 1 so one response byte is read. Example: WriteNvrByte(0x0123, 0x55) gives {1, 0x23,
            // 0x01, 0x00, 0x55}. AMP payloads omit the count byte and keep the caller's length.
            if (CMD == BootloaderBase.BootCommands.WRITE_FLASH || CMD == BootloaderBase.BootCommands.WRITE_EEDATA)
            {
                if (!UseAmpPacket)
                {
                    firmwaredata = new byte[4 + data.Length];
                    firmwaredata[0] = Convert.ToByte(data.Length);
                    firmwaredata[1] = address[2];
                    firmwaredata[2] = address[1];
                    firmwaredata[3] = address[0];
                    for (i = 0; i < data.Length; i++)
                    {
                        firmwaredata[i + 4] = data[i];
                    }
                    templength = 1;
                }
                else
                {
                    firmwaredata = new byte[3 + data.Length];
                    firmwaredata[0] = address[2];
                    firmwaredata[1] = address[1];
                    firmwaredata[2] = address[0];
                    for (i = 0; i < data.Length; i++)
                    {
                        firmwaredata[i + 3] = data[i];
                    }
                }            

                status = EasyCommand(Convert.ToByte(CMD), templength, firmwaredata, out dataout, SuppressRead);
                // mystatus = 1 -> SUCCESS
                if (status != 1u)
                {
                    // Success falls through to the final return 1u, and dataout then holds
                    // whatever EasyCommand produced.
                    return status;
                }
            }
            else
            {
                //////////////////////////////////////////////////////////////////////////////
                // FlashReadCommand
                //////////////////////////////////////////////////////////////////////////////
                if (CMD == BootloaderBase.BootCommands.READ_FLASH || CMD == BootloaderBase.BootCommands.READ_EEDATA || CMD == BootloaderBase.BootCommands.READ_CONFIG)
                {
                    // Read payloads: non-AMP sends [length, low, middle, high]. It asks
                    // EasyCommand for length + 5 bytes because the first five response bytes
                    // precede the data and are skipped below. AMP sends only the three address
                    // bytes.
                    if (!UseAmpPacket)
                    {
                        firmwaredata = new byte[4];
                        firmwaredata[0] = Convert.ToByte(length);
                        firmwaredata[1] = address[2];
                        firmwaredata[2] = address[1];
                        firmwaredata[3] = address[0];

                        templength += 5;
                    }
                    else
                    {
                        firmwaredata = new byte[3];
                        firmwaredata[0] = address[2];
                        firmwaredata[1] = address[1];
                        firmwaredata[2] = address[0];
                    }
                    // do long EasyCommand here
                    receiveddata = null;
                    status = EasyCommand((byte)CMD, templength, firmwaredata, out receiveddata, SuppressRead);
                    // dataout is allocated before the status check, so the caller gets a
                    // zero-filled array of the requested length even when the command fails.
                    dataout = new Byte[length];
                    if (status != 1u)
                    {
                        return status;
                    }


                    if (!UseAmpPacket)
                        tempdatalength = 5;
                    else
                        tempdatalength = 0;

                    int copylength = receiveddata.Length - tempdatalength;
                    if (copylength > dataout.Length)
                        copylength = dataout.Length;
                    // Copies exactly length bytes starting after the skipped prefix. The received
                    // buffer must therefore hold at least length + prefix bytes.
                    for (i = 0; i < length; i++)
                    {
                        dataout[i] = receiveddata[i + tempdatalength];
                    }

                    return 1u;
                }

                //////////////////////////////////////////////////////////////////////////////
                // 2-byte READ_VERSION Command
                //////////////////////////////////////////////////////////////////////////////
                if (CMD == BootloaderBase.BootCommands.READ_VERSION)
                {
                    // firmwaredata is null
                    firmwaredata = null;
                    // Non-AMP version requests send [length, 0] and skip a two-byte response
                    // prefix. AMP sends no payload, and EasyCommand substitutes three zero bytes
                    // for the missing data.
                    if (!UseAmpPacket)
                    {
                        firmwaredata = new byte[2];
                        firmwaredata[0] = Convert.ToByte(length);
                        templength += 2;
                    }
                    // do long EasyCommand here
                    receiveddata = null;
                    status = EasyCommand((byte)CMD, templength, firmwaredata, out receiveddata, SuppressRead);
                    dataout = new Byte[length];
                    if (status != 1u)
                    {
                        return status;
                    }

                    if (!UseAmpPacket)
                        tempdatalength = 2;
                    else
                        tempdatalength = 0;

                    int copylength = receiveddata.Length - tempdatalength;
                    if (copylength > dataout.Length)
                        copylength = dataout.Length;
                    for (i = 0; i < length; i++)
                    {
                        dataout[i] = receiveddata[i + tempdatalength];
                    }

                    return 1u;
                }

                //////////////////////////////////////////////////////////////////////////////
                // 8-byte READ_NVRID Command
                //////////////////////////////////////////////////////////////////////////////
                if (CMD == BootloaderBase.BootCommands.READ_NVRID)
                {
                    // firmwaredata is null
                    firmwaredata = null;
                    // Non-AMP NVR id requests send the length followed by seven zero bytes and
                    // skip two prefix bytes. AMP sends no payload.
                    if (!UseAmpPacket)
                    {
                        firmwaredata = new byte[8];
                        firmwaredata[0] = Convert.ToByte(length);
                        firmwaredata[1] = 0x00;
                        firmwaredata[2] = 0x00;
                        firmwaredata[3] = 0x00;
                        firmwaredata[4] = 0x00;
                        firmwaredata[5] = 0x00;
                        firmwaredata[6] = 0x00;
                        firmwaredata[7] = 0x00;
                        templength += 2;
                    }
                    // do long EasyCommand here
                    receiveddata = null;
                    status = EasyCommand((byte)CMD, templength, firmwaredata, out receiveddata, SuppressRead);
                    dataout = new Byte[length];
                    if (status != 1u)
                    {
                        return status;
                    }
                    // make sure data entered is at least = length
                    if (receiveddata.Length < length)
                        return 0;

                    if (!UseAmpPacket)
                        tempdatalength = 2;
                    else
                        tempdatalength = 0;

                    int copylength = receiveddata.Length - tempdatalength;
                    if (copylength > dataout.Length)
                        copylength = dataout.Length;
                    for (i = 0; i < length; i++)
                    {
                        dataout[i] = receiveddata[i + tempdatalength];
                    }

                    return 1u;
                }

                //////////////////////////////////////////////////////////////////////////////
                // FlashEraseCommand
                //////////////////////////////////////////////////////////////////////////////
                if (CMD == BootloaderBase.BootCommands.ERASE_FLASH)
                {
                    
                    // Non-AMP erase forces the response length to 1 and sends a count byte of 1
                    // ahead of the address. AMP keeps the caller's length and sends only the
                    // address bytes.
                    if (!UseAmpPacket)
                    {
                        length = 1;
                        firmwaredata = new byte[4];
                        firmwaredata[0] = 0x01;
                        firmwaredata[1] = address[2];
                        firmwaredata[2] = address[1];
                        firmwaredata[3] = address[0];
                    }
                    else
                    {
                        firmwaredata = new byte[3];
                        firmwaredata[0] = address[2];
                        firmwaredata[1] = address[1];
                        firmwaredata[2] = address[0];
                    }
                    status = EasyCommand(Convert.ToByte(CMD), length, firmwaredata, out dataout, SuppressRead);
                    return status;
                }
                else if (CMD == BootloaderBase.BootCommands.RESETAMP || CMD == BootloaderBase.BootCommands.RESETOLD)
                {
                    // RESETAMP & RESETOLD
                    // firmwaredata is null
                    firmwaredata = null;

                    // Reset sends no payload and a data length of 0, so EasyCommand copies nothing
                    // and dataout is an empty array on success.
                    status = EasyCommand(Convert.ToByte(CMD), 0, firmwaredata, out dataout, SuppressRead);
                    return status;
                }
                else
                {
                    // Any command not handled above is rejected with status 0 and a null dataout,
                    // without touching the device.
                    dataout = null;
                    return 0;
                }

            }

            return 1u;
        }


        // length = length of data
        // data = packet data; includes all bytes after the length byte and not counting the length byte
        // dataout = bytes read from USB should be no more than data length
        // This sends and receives the actual physical packets to/from the USB device
        public override uint EasyCommand(byte Command, int datalength, byte[] data, out byte[] dataout, bool SuppressRead)
        {
            byte[] temp, temp2;
            int ReceiveLength;
            uint mystatus;

            // Sizes the send and receive buffers by transfer mode. Control transfers build a
            // buffer just large enough for the frame and receive into a feature-report-sized
            // buffer. Interrupt mode uses input-report-sized buffers for both directions.
            if (myUsbHidDev.UseControlTransfers)
            {
                if (UseAmpPacket)
                {
                    if (data == null)
                    {
                        // AMP frames always carry at least three payload bytes, so a command
                        // without data (READ_VERSION, reset) sends three zeros.
                        byte[] tempdata = new byte[3];
                        data = tempdata;
                    }

                    temp = new byte[data.Length+6];
                }
                else
                {
                    if (data == null)
                    {
                        // Non-AMP buffers are [report ID slot, command, data...]. With data this
                        // is data.Length + 3 bytes, leaving one trailing zero.
                        temp = new byte[8];
                    }
                    else
                    {
                        temp = new byte[data.Length + 3];
                    }
                }
                temp2 = new byte[(int)myUsbHidDev.Capabilities.FeatureReportByteLength];
            }
            else    // not UseUsbControlTransfers for Non-AMP
            {
                // In interrupt mode the response is always read, whatever the caller asked for.
                SuppressRead = false;
                temp = new byte[(int)myUsbHidDev.Capabilities.InputReportByteLength];
                temp2 = new byte[(int)myUsbHidDev.Capabilities.InputReportByteLength];

                if (myUsbHidDev.Capabilities.InputReportByteLength == 0x00)
                {
                    dataout = null;
                    // A zero-length input report cannot carry a command, so status 9 is returned
                    // before anything is sent.
                    return 9u;
                }
            }

            ReceiveLength = 0;
            mystatus = 0;

            ReceiveLength = datalength;

            if (UseAmpPacket)
            {
                temp[0] = 0x00;
                temp[1] = 0x26;
                // Byte 2 packs the command into the low nibble and DeviceLayer into the high
                // nibble. Example: command 0x03 with layer 2 gives 0x23; any command bits above
                // 0x0F are lost.
                temp[2] = (byte)((Command & 0x0F) + ((DeviceLayer & 0x0F) << 4));
                temp[3] = (byte)(DeviceAddress);
                // The length value equals the index where SendReceivePacket appends the checksum.
                // Summing bytes 1 through length, checksum included, therefore gives zero, which
                // is the same test PacketFromDevice applies to responses.
                temp[4] = (byte)(data.Length + 6);  // AMP packet length includes header, checksum, & data
                temp[5] = (byte)(datalength);
                for (int i = 0; i < data.Length; i++)
                    temp[i + 6] = data[i];
                SuppressRead = false;   // must wait for AMP packet response
            }
            else    // else not UsingAMP.
            {
                ReceiveLength = datalength;
                temp[0] = 0x00;
                temp[1] = Command;
                if (data != null)
                {
                    for (int i = 0; i < data.Length; i++)
                        temp[i + 2] = data[i];
                }
                else
                {
                    data = new byte[0];
                }
            }

            // temp can be resized by SendReceivePacket, which appends the AMP checksum. temp2
            // receives the response with its first byte already removed.
            mystatus = SendReceivePacket(ref temp, (uint)temp.Length, ref temp2, ref ReceiveLength, Command, SuppressRead);

            if (mystatus != 1u)
            {
                dataout = null;
                return mystatus;
            }
            else
            {
                int startpoint;
                // AMP response data starts eight bytes into the shifted buffer, after the frame
                // header. Non-AMP data starts at byte 0, which is why EasyBootCommand skips its
                // own command-specific prefix.
                if (UseAmpPacket)
                {
                    dataout = new byte[datalength];
                    startpoint = 8;
                }
                else
                {
                    startpoint = 0;
                    dataout = new byte [datalength];
                }

                // The receive buffer must hold datalength + startpoint bytes; a longer datalength
                // makes the copy throw.
                for (int i = 0; i < datalength; i++)
                    dataout[i] = temp2[i + startpoint];
            }

            return 1u;
        }


        public override uint SendReceivePacket(ref byte[] SendData, uint SendLength, ref byte[] ReceiveData, ref  int ReceiveLength, byte Command, bool SuppressRead)
        {
            uint USB_ReadWriteDelay = 1000;
            uint mystatus = 0;
            int numberofbytesread = 0;
            int i;

            if (UseAmpPacket)
            {
                // The AMP checksum is the two's complement of the low byte of the sum of all bytes
                // sent. Example: a sum of 0x1F3 gives 0x0D, and 0xF3 + 0x0D = 0x100. Array.Resize
                // via ref also grows the caller's buffer to hold the checksum.
                Array.Resize(ref SendData, (int)SendLength + 1);
                int checksum = 0;
                for (i = 0; i < SendLength; i++)
                {
                    checksum += SendData[i];
                }
                checksum = ((~checksum) + 1) & 0xff;
                SendData[SendLength] = (byte)checksum;
            }

            mystatus = 1u;


            // Any send failure is reported as status 3, the same code used for a failed read.
            if ((PacketToDevice(SendData, Command)) != 1u)
            {
                return 3u;
            }

            if (!SuppressRead)
            {
                // Reads with a 1000 ms delay passed through to the HID layer. A failed read gives
                // 3, and a successful read with data gives 1.
                if (PacketFromDevice(ref ReceiveData, ref numberofbytesread, (int)USB_ReadWriteDelay))
                {
                    if (numberofbytesread > 0)
                    {
                        mystatus = 1u;
                    }
                    else if (ReceiveLength < numberofbytesread)
                    {
                        mystatus = 2u;
                    }
                }
                else
                {
                    mystatus = 3u;
                }

            }
            return mystatus;
        }

        public override uint PacketToDevice(byte[] SendData, byte Command)
        {
            byte[] data;
            if (myUsbHidDev.UseControlTransfers)
            {
                // Because && binds tighter than ||, short AMP frames (up to 15 bytes) go in a
                // 16-byte report with ID 0xAF. Non-AMP frames of up to 8 bytes use report ID 0x02,
                // but only when report IDs are on.
                if (UseAmpPacket && SendData.Length <= 15 || !UseAmpPacket && SendData.Length <= 8 && UseReportIDs)
                {
                    if (UseAmpPacket)
                    {
                        // Overwriting byte 0 after the checksum was computed is harmless, because
                        // byte 0 was zero then and checksum tests start at byte 1.
                        SendData[0] = 0xAF;
                        data = new byte[16];
                    }
                    else
                    {
                        SendData[0] = 0x02;
                        data = new byte[8];
                    }
                }
                else
                {
                    // Longer frames are padded with zeros to the full feature report length.
                    // Without report IDs, byte 0 stays 0. A frame longer than the report makes the
                    // copy below throw.
                    data = new byte[(int)myUsbHidDev.Capabilities.FeatureReportByteLength];
                    if (UseReportIDs)
                    {
                        if (UseAmpPacket)
                        {
                            SendData[0] = 0xB0;
                        }
                        else
                        {
                            SendData[0] = 0x01;
                        }
                    }
                }
                for (int i = 0; i < SendData.Length; i++)
                {
                    data[i] = SendData[i];
                }
                // In interrupt mode none of this runs: the buffer is already input-report-sized
                // and is passed through unchanged.
                SendData = data;
            }
            return myUsbHidDev.PacketToDevice(SendData, Command);
        }


        // Length of data is based on InputReportBuffer which returns the right length
        // read reports from usb device
        // we know what length we are expecting
        public override bool PacketFromDevice(ref byte[] inputReportBuffer, ref int numberOfBytesRead, int receivedelay)
        {
            bool success;

            int maxAttemptCount;
            int timeoutAttemptCount = 0;
            int maxTimeoutAttempts;
            int bufferIndex;

            // AMP mode keeps polling, up to 20000 reads, past responses that are not its own.
            // Non-AMP mode accepts or fails on a single read.
            if (UseAmpPacket)
            {
                maxAttemptCount = 20000;
                maxTimeoutAttempts = 5;
            }
            else
            {
                maxAttemptCount = 1;
                maxTimeoutAttempts = 0;
            }

            success = false;

            DateTime currenttime = DateTime.Now;
            // The 300 ms deadline is set once and never extended. Once it passes, every further
            // loop pass counts as a timeout, so AMP mode gives up after five more passes.
            DateTime maximumtime = currenttime + TimeSpan.FromMilliseconds(300);

            int attemptcount = 0;
            while (attemptcount < maxAttemptCount)
            {
                // Accounts for timeouts on USB read packet.
                if (DateTime.Now >= maximumtime)
                {
                    timeoutAttemptCount++;
                    if (timeoutAttemptCount >= maxTimeoutAttempts)
                    {
                        Debug.WriteLine("BootloaderHID PacketFromDevice timeout");
                        break;
                    }
                }


                // The buffer is cleared before each read so bytes from a rejected packet cannot
                // leak into the next one.
                for (int i = 0; i < inputReportBuffer.Length; i++)
                    inputReportBuffer[i] = 0;

                // we know what ID number we are looking for so we can exclude packets with other numbers
                if (myUsbHidDev.UseControlTransfers && UseReportIDs)
                {
                    if (UseAmpPacket)
                        inputReportBuffer[0] = 0xB0;   // AMP Responses
                    else
                        inputReportBuffer[0] = 0x01;   // 0x01
                }

                if ((myUsbHidDev.PacketFromDevice(ref inputReportBuffer, ref numberOfBytesRead, receivedelay)))
                {

                    if (UseAmpPacket)
                    {
                        // AMP responses must start with 0x26 after the report ID and have a
                        // non-zero length. The byte sum of positions 1 through length must also
                        // wrap to zero, since the byte additions overflow modulo 256. Any failure
                        // discards the packet and reads again.
                        if (inputReportBuffer[1] == 0x026) // mirrored packets use 0x26 instead of the from pc command
                        {
                            int packetlength = inputReportBuffer[4];

                            if (packetlength == 0)
                            {
                                attemptcount++;
                                continue;
                            }
                            byte checksum = 0x00;
                            for (int i = 1; i <= packetlength; i++)
                            {
                                checksum += inputReportBuffer[i];
                            }
                            if (checksum != 0x00)   // Test for good checksum
                            {
                                attemptcount++;
                                continue;
                            }
                        }
                        else    // not a mirrored response so keep reading
                        {
                            attemptcount++;
                            continue;
                        }

                    }

                    // success only applies if 26 response is in the buffer or is no AMP
                    success = true;
                    // Shifts the buffer left by one to drop the report ID byte, so callers see the
                    // frame starting at index 0. The last byte keeps its old value, and the byte
                    // count is reduced by one to match.
                    for (bufferIndex = 0; bufferIndex < inputReportBuffer.Length - 1; bufferIndex++)
                    {
                        inputReportBuffer[bufferIndex] = (byte)inputReportBuffer[bufferIndex + 1];
                    }
                    numberOfBytesRead--;
                    break;  // received response so break off check loop here
                    
                }

                attemptcount++;
            }

            if (!success)
            {
                success = false;
            }

            return success;
        }
        #endregion

        

    }
}

using System;
using System.Text;
using System.IO.Ports;
using System.Diagnostics;

namespace BootLoader
{
    /// <summary>
    /// Bootloader transport over a serial port or an SNMP passthrough. UseAmpPacket chooses between
    /// the DLE-escaped STX/ETX format and the '&amp;'-preamble Amp format. All port traffic is
    /// serialized by locking mySerialPort.
    /// </summary>
    class BootloaderRS232:BootloaderBase
    {
        internal const String ModuleName = "hid_interface";

        RS232Comm mySerialPort = null;

        public String CommPort;
        public String BaudRate;
        public int CommTimeout;

        public enum BootRS232Specials : byte
        {
            STX = 0x0F,
            ETX = 0x04,
            DLE = 0x05
        }

        public BootloaderRS232(RS232Comm SerialPort_passed,
                                String CommPort_passed,
                                String BaudRate_passed,
                                int CommTimeout_passed,
                                int BytesPerWrite_passed,
                                MainForm mfref_passed)
        {
            CommPort = CommPort_passed;
            BaudRate = BaudRate_passed;
            CommTimeout = CommTimeout_passed;
            mySerialPort = SerialPort_passed;
            BytesPerWrite = BytesPerWrite_passed;
        }

        ~BootloaderRS232()
        {

        }

        public override void Dispose()
        {
            // Clean up
            if (mySerialPort != null)
            {
                // The lock keeps an in-flight SendReceivePacket from using the port while it
                // closes.
                lock (mySerialPort)
                {
                    if (mySerialPort.IsOpen) mySerialPort.Close();
                }
            }
        }


        public override bool VerifyStillConnected()
        /*------------------------------------------
            * Returns true if device is still connected
            *
            * This is useful for determining when the user has physically
            * disconnected the device
            ------------------------------------------*/
        {
            uint State;
            byte[] ReturnValue = null;
            byte[] bNull = null;


            lock (mySerialPort)
            {
                if (!mySerialPort.IsOpen) return false;

                // A READ_VERSION round trip is the liveness probe. Any result other than 1 closes
                // the port, so later calls fail fast at their IsOpen checks.
                State = EasyBootCommand(BootCommands.READ_VERSION, 3, bNull, bNull, ref ReturnValue, false);
                if (State == 1)
                {
                    return true;
                }
                else
                {
                    mySerialPort.Close();
                }
            }
            return false;
        }

        public override bool ReadVersionNumber(
                                  ref double VersionNumber,
                                  ref bool DeviceIsPassthroughSlave)
        /*------------------------------------------
            * Reads the version number reported by the device's bootloader
            *
            * Returns true if read is successful..false if some error
            * occured.
            ------------------------------------------*/
        {
            uint State;
            double temp;
            byte[] ReturnValue = null;
            byte[] bNull = null;

            State = EasyBootCommand(BootCommands.READ_VERSION, 3, bNull, bNull, ref ReturnValue, false);

            DeviceIsPassthroughSlave = false;

            if (State == 1)
            {
                // Byte 0 is the minor part and byte 1 the major. For example {45,2} gives 2.45. A
                // minor of 100 or more comes from the older three-digit scheme, so {120,1} gives
                // 1.2/10 + 1 = 1.12.
                temp = ((double)ReturnValue[0]) / 100;

                if (temp >= 1)
                {
                    // Take care of the change from three digit version number to two digit
                    // the old version numbers can be converted to the new format by dividing by 10
                    temp = temp / 10;
                }

                VersionNumber = temp + ReturnValue[1];

                // A nonzero third byte marks a passthrough slave. Older replies may be only two
                // bytes long.
                if ((ReturnValue.Length >= 3) && (ReturnValue[2] != 0x00)) DeviceIsPassthroughSlave = true;

                return true;
            }
            else
            {
                VersionNumber = -1;
                return false;
            }
        }

        public override bool ReadNvrId(ref string nvrid)
        {
            uint State;
            byte[] ReturnValue = null;
            byte[] bNull = null;

            byte[] ReturnValueBytes = new byte[8];

            nvrid = null;

            State = EasyBootCommand(BootCommands.READ_NVRID, 8, bNull, bNull, ref ReturnValue, false);

            if (State == 1)
            {
                int i;
                for (i = 0; i < 8; i++)
                    ReturnValueBytes[i] = ReturnValue[i];


                System.Text.ASCIIEncoding AE = new System.Text.ASCIIEncoding();

                // The 8 ID bytes are taken as ASCII. Zero bytes stay in the string as NUL
                // characters.
                nvrid = AE.GetString(ReturnValueBytes);

                return true;
            }
            else
            {
                nvrid = null;

                return false;
            }
        }

        public override bool ReadNvrByte(short address, out byte NvrByte)
        /*------------------------------------------
            * Returns true if read is successful..false if some error
            * occured.
            ------------------------------------------*/
        {
            // Fields
            byte[] Address = new byte[3];
            NvrByte = 0;

            // Setup Address
            Address[0] = 0x00;
            // This splits the 16-bit address: 0x0123 gives {0x00,0x01,0x23}, upper byte first. A
            // negative short wraps the high byte.
            Address[1] = (byte)(address / 0x100);
            Address[2] = (byte)(address & 0xFF);

            return (ReadNvrByte(Address, ref NvrByte));
        }

        public override bool ReadNvrByte(byte[] address, ref byte NvrByte)
        /*------------------------------------------
            * Returns true if read is successful..false if some error
            * occured.
            ------------------------------------------*/
        {
            uint State;

            byte[] ReturnValue = null;
            byte[] bNull = null;
            byte[] ReturnValueByte = new byte[1];

            NvrByte = 0;

            State = EasyBootCommand(BootCommands.READ_EEDATA, 1, address, bNull, ref ReturnValue, false);

            if (State == 1)
            {
                ReturnValueByte[0] = ReturnValue[0];

                NvrByte = ReturnValueByte[0];

                return true;
            }
            else
            {
                NvrByte = 0;

                return false;
            }
        }

        public override bool WriteNvrByte(short address, byte NvrByte)
        /*------------------------------------------
         * Writes one byte of NVR Data
            ------------------------------------------*/
        {
            // Fields
            byte[] Address = new byte[3];
            byte[] NVRDataByte = new byte[1];

            // Setup Address
            Address[0] = 0x00;
            Address[1] = (byte)(address / 0x100);
            Address[2] = (byte)(address & 0xFF);

            // Setup NVRDataByte
            NVRDataByte[0] = NvrByte;

            // Now program
            return (WriteNvrByte(Address, NVRDataByte));
        }

        public override bool WriteNvrByte(byte[] address, byte[] NvrByte)
        /*------------------------------------------
            * Returns true if write is successful..false if some error
            * occured.
            ------------------------------------------*/
        {
            bool rc = false;
            uint State;
            byte[] NVRdata = new byte[1];

            byte[] ReturnValue = null;

            State = EasyBootCommand(BootCommands.WRITE_EEDATA, 1, address, NvrByte, ref ReturnValue, false);

            if (State == 1)
            {
                rc = true;
            }
            else
            {
                rc = false;
            }
            return rc;
        }

        public override bool FindDevice()
        /*------------------------------------------
            * Returns true if device is found on the configured port
            ------------------------------------------*/
        {
            bool bTemp;

            lock (mySerialPort)
            {
                // If we use the SNMP passthrough type, we must turn it on first
                // and set the baudrate appropriately
                if (mySerialPort.SNMPPassthrough)
                {
                    // The passthrough is switched to 19200 before the port is opened. The
                    // configured BaudRate is only applied to the local port below.
                    mySerialPort.SetSNMPPassBaudRate(CommPort, BaudRate, CommTimeout, 19200);
                }

                try
                {
                    // See if the port is already open.
                    // This is possible if we had a series of pass thru slaves and
                    // the user hit the indentify button, in which case we will
                    // close the port first
                    if (mySerialPort.IsOpen) mySerialPort.Close();

                    mySerialPort.PortName = CommPort;
                    mySerialPort.BaudRate = myUtils.StringToInt(BaudRate, out bTemp);
                    mySerialPort.ReadTimeout = CommTimeout;
                    // DTR is raised on open. The second open below does not set it again, and it
                    // keeps the earlier value.
                    mySerialPort.DtrEnable = true;
                    mySerialPort.Open();

                    if (VerifyStillConnected())
                    {
                        // The device using the current packet format is connected
                        return true;
                    }

                    // Let's check if it's the other type
                    if (UseAmpPacket) UseAmpPacket = false;
                    else UseAmpPacket = true;

                    mySerialPort.PortName = CommPort;
                    mySerialPort.BaudRate = myUtils.StringToInt(BaudRate, out bTemp);
                    mySerialPort.ReadTimeout = CommTimeout;
                    // VerifyStillConnected closed the port after the failed probe, so it must be
                    // reopened.
                    mySerialPort.Open();

                    if (VerifyStillConnected()) return true;

                    // Reset the flag back
                    if (UseAmpPacket) UseAmpPacket = false;
                    else UseAmpPacket = true;

                    return false;
                }
                catch (Exception e)
                {
                    Debug.Write("Exception: " + e.Message + Environment.NewLine +
                                         "Method: " + e.TargetSite.Name);

                    return false;
                }
            }
        } // FindDevice

        public override uint ResetBootloader()
        /*------------------------------------------
            * This command resets the device's microcontroller
            *
            * Returns 1 if successful, otherwise the error state
            ------------------------------------------*/
        {
            byte[] bNullByte = null;
            uint rc = 0;

            byte[] data = null;

            if (UseAmpPacket)
            {
                rc = EasyBootCommand(BootCommands.RESETAMP, 1, bNullByte, bNullByte, ref bNullByte, false);
            }
            else
            {
                // The data array is unused. The reset for the serial format is done by writing
                // 0x00 to settings address 0x7FFF, passed as {00,7F,FF} and therefore sent as FF
                // 7F 00.
                data = new byte[4];

                data[0] = 0x01; data[1] = 0xff; data[2] = 0x7f; data[3] = 0x00;

                byte[] address = new byte[3];
                byte[] lastdata = new byte[1];
                address[0] = 0x00; address[1] = 0x7f; address[2] = 0xff;
                lastdata[0] = 0x00;

                lock (mySerialPort)
                {
                    rc = EasyBootCommand(BootCommands.WRITE_EEDATA, 1, address, lastdata, ref bNullByte, false);
                }
            }
            return rc;
        }

        public override uint EasyBootCommand(BootCommands CMD, byte length, byte[] address, byte[] data, ref byte[] dataout, bool SuppressRead)
        {
            // This is the far more conveniant EasyBootLoader command format to use
            // We supply command, address pointer, length and (for writes) data array
            // and recieve back the data array.

            byte[] EasyData = null;
            uint rc = 1;
            int offset = 0;

            int i;

            if ((CMD == BootCommands.WRITE_FLASH) || (CMD == BootCommands.WRITE_EEDATA))
            {
                // Write flash and EEPROM commands use the 3 byte address
                // This command uses the low to hi address format.
                // for the data.

                if (CMD == BootCommands.WRITE_EEDATA)
                {
                    CMD = BootCommands.WRITE_EEDATA;
                }

                // Allocate a new package including all the header and data
                if (!UseAmpPacket)
                {
                    // The fourth header slot is the spare byte that EasyCommand trims off the end
                    // of the serial-format packet.
                    EasyData = new byte[4 + data.Length];

                    if (CMD == BootCommands.WRITE_FLASH)
                    {
                        // For flash writes, the serial format counts the length in 8-byte blocks:
                        // 64 data bytes give a length of 8. Data that is not a multiple of 8 is
                        // rounded down.
                        length = Convert.ToByte(data.Length / 8);
                    }
                    else if (CMD == BootCommands.WRITE_EEDATA)
                    {
                        length = (byte)(data.Length);
                    }
                }
                else
                {
                    EasyData = new byte[3 + data.Length];
                }

                // The address goes out low byte first. Callers store it upper byte first in
                // address[0..2], so a 0x001234 address arrives as {00,12,34} and is sent as 34 12
                // 00.
                EasyData[0] = address[2];
                EasyData[1] = address[1];
                EasyData[2] = address[0];

                // Setup the data
                for (i = 0; i < data.Length; i++)
                {
                    EasyData[i + 3] = data[i];
                }

                rc = EasyCommand(Convert.ToByte(CMD), length, EasyData, out dataout, SuppressRead);

                if (rc != 1)
                {
                    return rc;
                }
            }
            else if ((CMD == BootCommands.READ_EEDATA) || (CMD == BootCommands.READ_CONFIG) || (CMD == BootCommands.READ_FLASH))
            {
                // Handle the Read command for flash, EEPROM and config

                if (!UseAmpPacket)
                {
                    EasyData = new byte[4];

                    EasyData[0] = address[2];
                    EasyData[1] = address[1];
                    EasyData[2] = address[0];
                    EasyData[3] = 0x00;
                }
                else
                {
                    EasyData = new byte[3];

                    EasyData[0] = address[2];
                    EasyData[1] = address[1];
                    EasyData[2] = address[0];
                }

                byte[] ResponseData;

                ResponseData = null;

                rc = EasyCommand((byte)(CMD), length, EasyData, out ResponseData, SuppressRead);

                // Setup the return data without the header data
                dataout = new byte[length];

                if (rc != 1)
                {
                    return rc;
                }
                else
                {
                    int dataoffset;

                    // A serial-format read reply begins with 5 header bytes (the echoed command,
                    // length and three address bytes) before the data.
                    if (!UseAmpPacket) dataoffset = 5;
                    else dataoffset = 0;

                    // The copy is clamped to both the reply and the requested length, so a short
                    // reply leaves the trailing bytes of dataout at zero instead of throwing.
                    int max = ResponseData.Length - dataoffset;
                    if (max > dataout.Length) max = dataout.Length;

                    for (i = 0; i < max; i++)
                    {
                        dataout[i] = ResponseData[i + dataoffset];
                    }

                    return 1;
                }
            }
            else if (CMD == BootCommands.READ_VERSION)
            {
                // Handle the read version command

                EasyData = null;

                if (!UseAmpPacket)
                {
                    // The serial version request carries a two-byte zero payload. EasyCommand
                    // sends only its first byte.
                    EasyData = new byte[2];

                    EasyData[0] = 0x00;
                }

                byte[] ResponseData;

                ResponseData = null;

                rc = EasyCommand((byte)(CMD), length, EasyData, out ResponseData, SuppressRead);

                // Setup the return data without the header data
                dataout = new byte[length];

                if (rc != 1)
                {
                    return rc;
                }
                else
                {
                    int dataoffset;

                    // The version reply carries command and length before the data, so the data
                    // starts at offset 2.
                    if (!UseAmpPacket) dataoffset = 2;
                    else dataoffset = 0;

                    int max = ResponseData.Length - dataoffset;
                    if (max > dataout.Length) max = dataout.Length;

                    for (i = 0; i < max; i++)
                    {
                        dataout[i] = ResponseData[i + dataoffset];
                    }
                    return 1;
                }
            }
            else if (CMD == BootCommands.READ_NVRID)
            {
                // Handle the read NVR ID command

                EasyData = null;

                if (!UseAmpPacket)
                {
                    EasyData = new byte[8];

                    EasyData[0] = 0x00;
                    EasyData[1] = 0x00;
                    EasyData[2] = 0x00;
                    EasyData[3] = 0x00;
                    EasyData[4] = 0x00;
                    EasyData[5] = 0x00;
                    EasyData[6] = 0x00;
                    EasyData[7] = 0x00;
                }

                byte[] ResponseData;

                ResponseData = null;

                rc = EasyCommand((byte)(CMD), length, EasyData, out ResponseData, SuppressRead);

                // Setup the return data without the header data
                dataout = new byte[length];

                if (rc != 1)
                {
                    return rc;
                }
                else
                {
                    int dataoffset;

                    // A reply shorter than the 8 ID bytes is treated as failure (0) even though
                    // the exchange itself succeeded.
                    if (ResponseData.Length < (uint)(length)) return 0;

                    if (!UseAmpPacket) dataoffset = 2;
                    else dataoffset = 0;

                    int max = ResponseData.Length - dataoffset;
                    if (max > dataout.Length) max = dataout.Length;

                    for (i = 0; i < max; i++)
                    {
                        dataout[i] = ResponseData[i + dataoffset];
                    }
                    return 1;
                }
            }
            else if (CMD == BootCommands.ERASE_FLASH)
            {
                // Handle the flash erase command

                if (!UseAmpPacket)
                {
                    // Serial-format erase always asks for one unit, whatever length the caller
                    // passed.
                    length = 1;
                    EasyData = new byte[4];

                    EasyData[3] = 0;
                }
                else
                {
                    EasyData = new byte[3];
                }

                EasyData[0] = address[2];
                EasyData[1] = address[1];
                EasyData[2] = address[0];

                rc = EasyCommand(Convert.ToByte(CMD), length, EasyData, out dataout, SuppressRead);

                return rc;
            }
            else if ((CMD == BootCommands.RESETAMP) || (CMD == BootCommands.RESETOLD))
            {

                EasyData = null;

                rc = EasyCommand(Convert.ToByte(CMD), 0, EasyData, out dataout, SuppressRead);

                return rc;
            }
            else
            {
                // Commands not handled above send nothing and report failure.
                dataout = null;
                return 0;
            }
            return 1;

        } // Easyboot Command


        public override uint EasyCommand(
                                 byte Command,
                                 int datalength,
                                 byte[] data,
                                 out byte[] dataout,
                                 Boolean SuppressRead)
        /*------------------------------------------
            * Sends a byte or several bytes to device and waits for a response.
            *
            * data is the byte array containing the data to be sent, not including the
            * command byte.
            *
            * If called with data = Null, the command will be sent with no following data.
            *
            * If the device responds, the function returns 1, and the response
            * data appears in the array dataout.
            *
            * Returns 1 on success, otherwise the error state.
            ------------------------------------------*/
        {
            /*Returns the return data as a C# bytearray with the data starting at offset 0*/
            byte[] ReturnBuffer = new byte[260];

            // Create Packet for processing
            byte[] EasyPacket = new byte[260];

            // The length of the returned packet.  This is what the device actually returned
            // as a serial packet. 
            // On output from the SendReceivePacket, it will equal the length of the response
            // received from the device
            // Input to the subroutine is the maximum length expected back from the device
            int lengthofresponse;

            int i;
            uint rc;

            if (UseAmpPacket)
            {

                if (data == null)
                {
                    data = new byte[3];
                }
            }

            lengthofresponse = 0;
            rc = 0;

            lengthofresponse = datalength;

            // Resize the outgoing array and insert the address,command and length
            if (UseAmpPacket)
            {
                // Amp packet header: preamble byte, then command in the low nibble and DeviceLayer
                // in the high nibble, the device address, the total length (payload + 6) and the
                // expected reply length. For a 3-byte address payload the length byte is 9.
                EasyPacket[0] = 0x26;
                EasyPacket[1] = (byte)((Command & 0x0F) | ((DeviceLayer & 0x0F) << 4));
                EasyPacket[2] = (byte)DeviceAddress;
                EasyPacket[3] = (byte)(data.Length + 6);
                EasyPacket[4] = (byte)datalength;

                for (i = 0; i < data.Length; i++)
                {
                    EasyPacket[i + 5] = data[i];
                }

                // Trims to header plus payload. For a 3-byte payload this keeps 8 bytes, and
                // PacketToDevice adds the checksum. The length byte counts one byte more than is
                // sent.
                Array.Resize(ref EasyPacket, (data.Length + 5));
            }
            else
            {
                EasyPacket[0] = Command;
                EasyPacket[1] = (byte)datalength;
                if (data != null)
                {
                    for (i = 0; i < data.Length; i++)
                    {
                        EasyPacket[i + 2] = data[i];
                    }
                }
                else
                {
                    data = new byte[0];
                }
                // The size is payload + 1 while the header is two bytes, so the last payload byte
                // is dropped. EasyBootCommand allocates one spare byte for this format (4 +
                // data.Length), so that spare is the one removed. A null payload still sends the
                // command byte alone.
                Array.Resize(ref EasyPacket, (data.Length + 1));
            }

            // Send the commands over and check the response
            rc = SendReceivePacket(ref EasyPacket, (uint)EasyPacket.Length, ref ReturnBuffer, ref lengthofresponse, Command, SuppressRead);

            if (rc != 1)
            {
                dataout = null;
                return rc;
            }
            else
            {
                int dataoffset;   // Where the CMD byte begins

                if (UseAmpPacket)
                {
                    // The Amp reply header is 8 bytes (preamble, command, address, length and so
                    // on), so the payload starts at index 8.
                    dataoffset = 8;      // Where the CMD byte begins, two bytes after the length

                    dataout = new byte[datalength];
                }
                else
                {
                    dataoffset = 0;  // CMD byte follows front STX and ETX

                    // The serial-format reply keeps its header, so the copy is five bytes longer
                    // than asked for. The caller skips that header through its own dataoffset.
                    datalength += 5;

                    dataout = new byte[datalength];
                }

                // This reads ReturnBuffer past what was received if the reply was short. The
                // buffer is 260 bytes, so it only returns stale zeros and never throws for the
                // lengths used here.
                for (i = 0; i < datalength; i++)
                {
                    dataout[i] = ReturnBuffer[i + dataoffset];
                }

                return 1;
            }
        } //send get receive byte


        public override uint SendReceivePacket(ref byte[] SendData,
                                           uint SendLength,
                                           ref byte[] ReceiveData,
                                           ref int ReceiveLength,
                                           byte Command,
                                           Boolean SuppressRead)
        /*------------------------------------------
            * Sends a data packet to the device and
            * retrieves a response data packet
            *
            * This function will retry the transfer twice in case of failure
            *
            * Inputs:
            * SendData = byte array of data to be sent to the device
            *            (without framing and checksum)
            *
            * SendLength = Length of the data to send
            *
            * ReceiveLength = the minimum number of bytes expected back from the device. 
            *                 This length is overwritten upon return with the
            *                 actual length of the data returned from the device.
            *
            * Outputs:
            * ReceiveData = byte array containing data returned from device
            *
            * ReceiveLength contains the actual number of bytes returned from the device
            *
            *
            * Returns;
            * 0 on failure
            * 1 on success
            * 3 serial I/o error
            *
            ------------------------------------------*/
        {
            // One first attempt plus two retries. Returns 1 on the first good reply and 3 if all
            // three fail. The result of the write step is not checked.
            int retryCount = 2;
            uint loopCount = 0;
            uint WriteState;
            int i;

            lock (mySerialPort)
            {
                for (i = 0; i < (retryCount + 1); i++)
                {
                    WriteState = PacketToDevice(SendData, Command);

                    if (PacketFromDevice(ref ReceiveData, ref ReceiveLength, CommTimeout))
                    {
                        loopCount = 1;
                        break;
                    }
                    else
                    {
                        // If we've got here, we have a bad packet return from the device
                        // try again or exit the loop
                        loopCount = 3;
                    }
                }
                return loopCount;
            }
        }

        public override uint PacketToDevice(byte[] SendData, Byte Command)
        /*-------------------------------------------
            * Sends the packet payload to the device
            *
            * Inputs:
            * SendData = byte array consisting only of the packet payload
            ------------------------------------------*/
        {
            // The 256-byte buffer assumes that the escaped payload plus framing fits. A payload
            // full of special bytes doubles in size.
            byte[] WriteBuffer = new byte[256];

            int count = 0;
            int bytestowrite;

            if (!mySerialPort.IsOpen) return 0;

            int i;

            // Serial I/O device gets framing and checksum
            if (!UseAmpPacket)
            {
                bytestowrite = 2;
                // Serial frame: STX STX, payload with each STX/ETX/DLE preceded by DLE, the
                // checksum (also escaped), then ETX.
                WriteBuffer[0] = (byte)BootRS232Specials.STX;
                WriteBuffer[1] = (byte)BootRS232Specials.STX;

                for (i = 0; i < SendData.Length; i++)
                {
                    switch (SendData[i])
                    {
                        case (byte)BootRS232Specials.ETX:
                        case (byte)BootRS232Specials.DLE:
                        case (byte)BootRS232Specials.STX:
                            WriteBuffer[bytestowrite] = (byte)BootRS232Specials.DLE;
                            bytestowrite = bytestowrite + 1;
                            break;
                    }
                    WriteBuffer[bytestowrite] = SendData[i];
                    // The checksum adds unescaped payload bytes only. Its two's complement makes
                    // the byte sum of payload + checksum equal zero mod 256. For example, payload
                    // 01 02 gives checksum 0xFD.
                    count += SendData[i];
                    bytestowrite = bytestowrite + 1;
                }

                // Calculate the checksum
                count = (byte)(~count + 1);

                switch (count)
                {
                    case (byte)BootRS232Specials.STX:
                    case (byte)BootRS232Specials.ETX:
                    case (byte)BootRS232Specials.DLE:
                        // Add the DLE character
                        WriteBuffer[bytestowrite] = (byte)BootRS232Specials.DLE;
                        bytestowrite = bytestowrite + 1;
                        break;
                }
                WriteBuffer[bytestowrite] = (byte)count;

                // ETX
                bytestowrite = bytestowrite + 1;
                WriteBuffer[bytestowrite] = (byte)BootRS232Specials.ETX;
                bytestowrite = bytestowrite + 1;
            }
            else
            {
                bytestowrite = 0;

                // Compose the packet for transmit
                for (i = 0; i < SendData.Length; i++)
                {
                    WriteBuffer[bytestowrite++] = SendData[i];
                    count += SendData[i];
                }

                // Calculate the checksum
                count = (byte)(~count + 1);

                // Add the checksum byte
                WriteBuffer[bytestowrite++] = (byte)count;
            }

            // Write the data
            mySerialPort.DiscardInBuffer();

            if (mySerialPort.SNMPPassthrough)
            {
                int maxreceivedelay = 50;

                // The passthrough waits longer for commands the device is slow to answer, such as
                // erase and reset. The delay is given in the units SNMPPassthroughSend expects.
                if (Command == (byte)BootCommands.ERASE_FLASH) maxreceivedelay = 120;
                if (Command == (byte)BootCommands.RESETAMP) maxreceivedelay = 100;
                if (Command == (byte)BootCommands.RESETOLD) maxreceivedelay = 20;

                mySerialPort.SNMPPassthroughSend(ref WriteBuffer, ref bytestowrite, maxreceivedelay);
            }
            else mySerialPort.Write(WriteBuffer, 0, bytestowrite);

            return 1;
        } //packettodevice


        private bool HandlePassthroughReceive(int receivedelay, byte[] packet)
        {
            byte[] intStat = new byte[2];
            byte[] intWork = new byte[255];
            byte[] inData = new byte[255];

            int maxBytes, i;
            Boolean ETXfound;

            string data;

            int j = 0;

            data = "";

            // The passthrough returns the reply as a hex string, two characters per byte, so
            // maxBytes is the byte count.
            mySerialPort.SNMPPassthroughReceive(receivedelay, ref data);

            maxBytes = data.Length / 2;

            if (data.Contains("No reply") || (data.Length == 0))
            {
                return false;
            }

            inData = myUtils.HexStringToByteArray(data);

            if (inData == null) return false;

            if (inData.Length < 2) return false;

            // Now look for the packet and throw out the rest

            // Move the incoming serial data into the local array 
            j = 0;
            i = 0;
            ETXfound = false;

            // Check for the framing at the front (0x0F 0x0F)
            intStat[0] = inData[j++];
            intStat[1] = inData[j++];

            // Bad framing, probably not our device, return with nothing
            if (intStat[0] != (byte)BootRS232Specials.STX) return false;
            if (intStat[1] != (byte)BootRS232Specials.STX) return false;

            Boolean ExpectedEscapeCharacter = false;
            while (true)
            {
                // Running out of bytes before an ETX means an incomplete frame, which counts as
                // failure.
                if ((j >= maxBytes) || (j >= inData.Length))
                {
                    return false;
                }

                intStat[0] = inData[j++];

                if (ExpectedEscapeCharacter == false)
                {
                    if (intStat[0] == (byte)BootRS232Specials.STX)
                    {
                        // Unexpected break in the packet structure
                        return false;
                    }
                    else if (intStat[0] == (byte)BootRS232Specials.ETX)
                    {
                        // We found the end of the packet, we're all set but the checksum
                        // remains
                        ETXfound = true;
                        break;
                    }
                    else if (intStat[0] == (byte)BootRS232Specials.DLE)
                    {
                        // We found an escape character, accept the next character as is
                        ExpectedEscapeCharacter = true;
                        continue;
                    }
                }

                // Go ahead and transfer the byte
                if (i >= packet.Length) return false;
                packet[i] = intStat[0];
                ExpectedEscapeCharacter = false;
                i = i + 1;
            }

            if (ETXfound)
            {
                // Array.Resize only replaces the local reference, so the caller keeps its
                // full-size buffer containing the unescaped bytes. The checksum byte after ETX is
                // never read.
                Array.Resize(ref packet, i);


                // return with ETX found!
                return true;
            }
            else return false;

        } // HandlePassthroughReceive

        public override bool PacketFromDevice(ref byte[] ReturnBuffer, ref int bytesread, int receivedelay)
        {
            bool rc = false;

            bytesread = 0;

            // Retrieve the next packet
            byte[] Bytes = new byte[256];

            if (!mySerialPort.IsOpen) return false;

            try
            {
                if (mySerialPort.SNMPPassthrough)
                {
                    return (HandlePassthroughReceive(receivedelay, ReturnBuffer));
                }
                else
                {
                    if (UseAmpPacket)
                    {
                        return (PacketFromDeviceAmp(ref ReturnBuffer, ref bytesread, receivedelay));
                    }
                    else
                    {
                        // First look for the STX.STX
                        if (mySerialPort.BlockingRead(Bytes, 0, 2, receivedelay) < 1)
                        {
                            // Time out, could not find the STX.STX
                            return false;
                        }
                        else
                        {
                            // Check the framing
                            if (Bytes[0] != (byte)BootRS232Specials.STX) return false;
                            if (Bytes[1] != (byte)BootRS232Specials.STX) return false;
                        }


                        Boolean ExpectedEscapeCharacter = false;

                        // The read stops without success if the buffer fills before ETX, because
                        // rc stays false.
                        while (bytesread < ReturnBuffer.Length)
                        {

                            // Second get each packet and watch for ETX
                            if (mySerialPort.BlockingRead(Bytes, 0, 1, receivedelay) < 1)
                            {
                                return false;
                            }

                            if (ExpectedEscapeCharacter == false)
                            {
                                if (Bytes[0] == (byte)BootRS232Specials.STX)
                                {
                                    // Unexpected break in the packet structure
                                    return false;
                                }
                                else if (Bytes[0] == (byte)BootRS232Specials.ETX)
                                {
                                    // We found the end of the packet
                                    rc = true;
                                    break;
                                }
                                else if (Bytes[0] == (byte)BootRS232Specials.DLE)
                                {
                                    // We found an escape character, accept the next character as is
                                    ExpectedEscapeCharacter = true;
                                    continue;
                                }
                            }

                            // Go ahead and transfer the byte
                            ReturnBuffer[bytesread] = Bytes[0];
                            ExpectedEscapeCharacter = false;
                            bytesread = bytesread + 1;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Write("Exception: " + e.Message + Environment.NewLine +
                         "Method: " + e.TargetSite.Name);

                return false;
            }
            // We don't care about the checksum
            bytesread = bytesread - 1;
            return rc;

        } // packetfromdevice

        /*---------Amp stuff--------------*/
        public bool PacketFromDeviceAmp(ref byte[] ReturnBuffer, ref int bytesread, int receivedelay)
        {
            bool rc = false;

            bytesread = 0;

            // Retrieve the next packet
            byte[] Bytes = new byte[256];

            if (!mySerialPort.IsOpen) return false;

            try
            {
                Boolean flag = false;
                byte currentbyte = 0;
                int MessageLength = 0;
                char Preamble = '&';

                int A2DReadMaximumLength = 256;
                int currentposition = 0;
                byte checksum = 0;
                int HeaderLength = 8;
                int LengthOffset = 3;
                int DataOffsetLow = 4;

                while (true)
                {
                    if (mySerialPort.BlockingRead(Bytes, 0, 1, receivedelay) < 1)
                    {
                        rc = false;
                        break;
                    }

                    currentbyte = Bytes[0];

                    if (flag == false)
                    {
                        // Bytes before the '&' preamble are discarded. The search only ends on a
                        // read timeout.
                        if (currentbyte == Preamble)
                        {
                            // We found our preamble
                            flag = true;
                            MessageLength = 0;
                        }
                        else continue;
                    }

                    if (currentposition >= A2DReadMaximumLength)
                    {
                        rc = false;
                        break;
                    }

                    // Still in the loop, we've found our preamble
                    // Setup the packet to build the message
                    ReturnBuffer[currentposition] = currentbyte;

                    // The Amp checksum adds every byte from the preamble on. A valid frame sums to
                    // zero mod 256, since the sender appends a two's-complement byte.
                    checksum += currentbyte;


                    currentposition++;

                    // We need 8 bytes to even make sense of the return message
                    // Once we've got all 8 bytes, we can try and decode the rest
                    if (currentposition >= HeaderLength)
                    {
                        // MessageLength is still 0 until the length byte is read at position 4.
                        // With the 8-byte header minimum, a length below 8 ends the read at
                        // exactly 8 bytes.
                        if (currentposition >= MessageLength)
                        {
                            // We've reached the end of the serial response
                            if (checksum != 0x00)
                            {
                                checksum = 0;
                                rc = false;
                                break;
                            }

                            rc = true;
                            break;
                        }
                    }


                    // The length byte at offset 3 is the total frame size including the checksum.
                    // For example, 9 means the 8 header bytes plus one checksum byte.
                    if (currentposition == (LengthOffset + 1))
                    {
                        MessageLength = ReturnBuffer[LengthOffset];
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Write("Exception: " + e.Message + Environment.NewLine +
                         "Method: " + e.TargetSite.Name);
                rc = false;
            }

            return (rc);

        } // packetfromampdevic
    }
}

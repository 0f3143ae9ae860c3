/******************************************************************************

This is the source code for the RS232 device interface. This communicates
with the 1914-9967 USB-Serial board to talk to an IP system.


******************************************************************************/

using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Net.Sockets;


namespace BootLoader
{
    /// <summary>
    /// Talks to one unit through a shared RS232Comm. Every request/response exchange holds a lock
    /// on that port object, so exchanges from different threads do not interleave on the link.
    /// </summary>
    internal class UserRS232 : IUserDevice
    {
        // private
        private bool myDeviceDetected;
        private RS232Comm mySerialPort;

        // public
        public string CommPort;
        public string BaudRate;
        public int CommTimeout;

        private bool MyUseSharpPacket;
        public bool UseSharpPacket
        {
            get { return MyUseSharpPacket; }
            set { MyUseSharpPacket = value; }
        }

        private int MyDeviceLayer;
        public int DeviceLayer
        {
            get { return MyDeviceLayer; }
            set { MyDeviceLayer = value; }
        }

        private int MyDeviceAddress;
        public int DeviceAddress
        {
            get { return MyDeviceAddress; }
            set { MyDeviceAddress = value; }
        }

        public bool DeviceDetected
        {
            get
            {
                // This returns true if the device has been detected before
                return (this.myDeviceDetected);
            }
            set
            {
                // This returns true if the device has been detected before
                myDeviceDetected = value;
            }
        }

        public UserRS232(RS232Comm SerialPort_passed, string CommPort_passed, string BaudRate_passed, int CommTimeout_passed, MainForm mfref_passed)
        {
            // constructor
            this.myDeviceDetected = false;
            this.CommPort = CommPort_passed;
            this.BaudRate = BaudRate_passed;
            this.CommTimeout = CommTimeout_passed;
            this.mySerialPort = SerialPort_passed;
        }

        ~UserRS232()
        {
            // Device destructor
        }

        public void Dispose()
        {
            // Closes any open communication ports
            if (mySerialPort != null)
            {
                // Taking the port lock waits for any exchange in progress before the port closes.
                lock (mySerialPort)
                {
                    if (mySerialPort.IsOpen) mySerialPort.Close();
                }
            }
        }

        public bool FindDevice()
        {
            // Verifies that the device we been trying to communicate with is still connected    
            if (mySerialPort.SNMPPassthrough)
            {
                // With SNMP passthrough on, the baud rate is set to 2400 before the probe runs.
                mySerialPort.SetSNMPPassBaudRate(CommPort, BaudRate, CommTimeout, 2400);
            }
            return (VerifyStillConnected());
        }

        public bool ReadPartnumber(ref string PartNumber)
        {
            // This queries and reads the partnumber string from the device
            string Value;

            // Report 194 is also the probe in VerifyStillConnected. A reply shorter than eight
            // characters counts as failure and leaves PartNumber unchanged.
            if (GetReport(194, out Value) == false)
            {
                return false;
            }
            else
            {
                if (Value.Length >= 8)
                {
                    PartNumber = Value;
                    return true;
                }
                return false;

            }
        }

        public bool CheckMode(ref string mode)
        {
            // This queries and returns the operating mode from the device
            string Value;

            if (GetReport(0x51, out Value) == false)
            {
                return false;
            }
            else
            {
                if (Value.Length >= 1)
                {
                    // A code outside these seven still returns true but leaves mode as the caller
                    // passed it.
                    if (Value == "00" || Value == "02" || Value == "03"
                        || Value == "04" || Value == "05") mode = "line";
                    if (Value == "01") mode = "invert";
                    if (Value == "06") mode = "standby";
                    return true;
                }
                return false;
            }
        }

        public bool VerifyStillConnected()
        {
            // Verifies that the device we been trying to communicate with is still connected
            string Value;

            // Monitor locks are reentrant, so GetReport taking the same lock again on this thread
            // does not block.
            lock (this.mySerialPort)
            {
                if (GetReport(194, out Value) == false)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
        public bool EnterBootloadMode(bool AllowBootFromLineMode)
        {
            // This sets the command to put thew device into bootload mode
            string Value;

            lock (mySerialPort)
            {
                if (AllowBootFromLineMode)
                {
                    SetReport(0xc1, "6B2A8CF7");
                }
                else
                {
                    SetReport(0xc1, "6B2A8CF6");
                }
                return true;
            }
        }

        public bool PassThroughToSlave(int SlaveAddress)
        {
            // Only the fourth send decides the result. Failures of the first three are ignored.
            SetReport(0xc5, myUtils.Dec2Hex(SlaveAddress));
            SetReport(0xc5, myUtils.Dec2Hex(SlaveAddress));
            SetReport(0xc5, myUtils.Dec2Hex(SlaveAddress));

            if (SetReport(0xc5, myUtils.Dec2Hex(SlaveAddress)) == false)
            {
                return false;
            }

            return true;
        }

        public static int CalcRS232Checksum(string hexstring)
        {
            // This function calculates an RS232 checksum
            int Checksum;
            byte[] byteArray;

            Checksum = 0;
            // Returns -1 if the hex string cannot be parsed. No byte equals -1, so such a reply
            // fails the checksum test. Otherwise the result is the low eight bits of the byte sum,
            // e.g. 0x7E + 0x03 + 0x01 + 0x51 = 0xD3.
            byteArray = myUtils.HexStringToByteArray(hexstring);
            if (byteArray == null) return -1;

            for (int ii = 0; ii < byteArray.Length; ii++)
            {
                Checksum = Checksum + byteArray[ii];
            }
            Checksum = Checksum & 0xff;
            return Checksum;
        }

        public bool SetReport(byte ReportID, string Value)
        {
            // This sends the specified report type and data value.
            // If the value parameter is an empty string, then no data is sent.
            string Buffer;
            string Buffer2;
            int DeviceLayer;

            // The packet always carries exactly four data bytes, so arrTemp must hold at least
            // four.
            byte[] arrTemp = myUtils.HexStringToByteArray(myUtils.ReverseHexStringOrder(Value));
            if (arrTemp == null) return false;

            byte[] arrPacket;
            QueueSetReportPacket(out arrPacket, ReportID, 4, ref arrTemp, MyUseSharpPacket, MyDeviceLayer, MyDeviceAddress);
            Buffer2 = myUtils.ByteArrayToHexString(arrPacket, null, "");

            lock (mySerialPort)
            {
                Buffer = Buffer2;
                mySerialPort.SendGetRs232Hex(CommPort, BaudRate, CommTimeout, ref Buffer);

                Value = "-1";

                // An empty buffer after SendGetRs232Hex means no reply arrived.
                if (Buffer == "")
                {
                    // No response
                    return false;
                }

                // Parse the response data
                byte[] byteArray;
                // An acknowledgement is 0x7E, 2, size, report ID, data, checksum, so five bytes is
                // the minimum with no data. Buffer holds two hex digits per byte, so dropping its
                // last two characters leaves exactly what the checksum covers.
                byteArray = myUtils.HexStringToByteArray(Buffer);
                if (byteArray == null) return false;

                // See if the minimum number of data bytes were returned
                if (byteArray.Length < 5) return false;

                // if the response doesn't start with a packet start char
                if (byteArray[0] != 126)
                    return false;

                // if device level isn't 2
                if (byteArray[1] != 2)
                    return false;

                // if response size isn't 1 or more
                if (((byteArray[2]) < 1))
                    return false;

                // If the report ID doesn't match
                if (byteArray[3] != ReportID)
                    return false;

                // If the checksum is not valid
                if (CalcRS232Checksum(Buffer.Substring(0, Buffer.Length - 2))
                    != myUtils.HexToByte(Buffer.Substring(Buffer.Length - 2, 2)))
                {
                    return false;
                }

                // Data bytes are read from the one before the checksum back to the one after the
                // report ID, so the last byte received leads the string.
                Value = "";
                // Parse the data bytes into a string
                for (int ii = byteArray.Length - 2; ii > 3; ii--)
                {
                    Value = Value + myUtils.Dec2Hex(byteArray[ii]);
                }

                return true;
            }
        }

        public bool GetReport(byte ReportID, out string Value)
        {
            // This retrieves a report value from a device
            string Buffer;
            int DeviceLayer;

            byte[] arrPacket;
            QueueGetReportPacket(out arrPacket, ReportID, MyUseSharpPacket, MyDeviceLayer, MyDeviceAddress);
            string Buffer2;
            Buffer2 = myUtils.ByteArrayToHexString(arrPacket, null, "");

            lock (mySerialPort)
            {
                // Send the request string
                Buffer = Buffer2;
                mySerialPort.SendGetRs232Hex(CommPort, BaudRate, CommTimeout, ref Buffer);

                // As an out parameter, Value must be assigned on every path. Callers see "-1"
                // after any failed exchange.
                Value = "-1";

                if (Buffer == "")
                {
                    // No response
                    return false;
                }

                byte[] byteArray;
                // A plain reply is 0x7E, 5, size, report ID, data, checksum. Its size must exceed
                // 1, so at least one data byte beyond the report ID is announced.
                if (MyUseSharpPacket == false)
                {
                    // Parse the response data
                    byteArray = myUtils.HexStringToByteArray(Buffer);
                    if (byteArray == null) return false;

                    // See if the minimum number of data bytes were returned
                    if (byteArray.Length < 5) return false;

                    // if the response doesn't start with a packet start char
                    if (byteArray[0] != 126)
                        return false;

                    // if device level isn't 5
                    if (byteArray[1] != 5)
                        return false;

                    // if response size isn't 1 or more
                    if (((byteArray[2]) <= 1))
                        return false;

                    // If the report ID doesn't match
                    if (byteArray[3] != ReportID)
                        return false;

                    // If the checksum is not valid
                    if (CalcRS232Checksum(Buffer.Substring(0, Buffer.Length - 2))
                        != myUtils.HexToByte(Buffer.Substring(Buffer.Length - 2, 2)))
                    {
                        return false;
                    }

                    Value = "";
                    // Parse the data bytes into a string
                    for (int ii = byteArray.Length - 2; ii > 3; ii--)
                    {
                        Value = Value + myUtils.Dec2Hex(byteArray[ii]);
                    }

                    return true;
                }

                // A sharp reply starts with '#' (35) and has an extra byte after the level byte.
                // That moves size to index 3, the report ID to 4 and the data to 5, and raises the
                // minimum to six bytes. Only the low nibble of byte 1 is checked.
                byteArray = myUtils.HexStringToByteArray(Buffer);
                if (byteArray == null) return false;

                // See if the minimum number of data bytes were returned
                if (byteArray.Length < 6) return false;

                // if the response doesn't start with a packet start char
                if (byteArray[0] != 35)
                    return false;

                // if device level isn't 5
                if ((byteArray[1] & (0x0f)) != 5)
                    return false;

                // if response size isn't 1 or more
                if (((byteArray[3]) <= 1))
                    return false;

                // If the report ID doesn't match
                if (byteArray[4] != ReportID)
                    return false;

                // If the checksum is not valid
                if (CalcRS232Checksum(Buffer.Substring(0, Buffer.Length - 2))
                    != myUtils.HexToByte(Buffer.Substring(Buffer.Length - 2, 2)))
                {
                    return false;
                }

                Value = "";
                // Parse the data bytes into a string
                for (int ii = byteArray.Length - 2; ii > 4; ii--)
                {
                    Value = Value + myUtils.Dec2Hex(byteArray[ii]);
                }

                return true;
            }
        }

        /// <summary>
        /// A plain request is 0x7E, address byte, 1, report ID, checksum. The address byte is 3,
        /// plus (SlaveAddress + 1) * 16 when DeviceLayer is nonzero, e.g. slave 2 gives 3 + 48 =
        /// 51. The byte cast wraps for SlaveAddress above 14, e.g. 15 gives 259, sent as 3.
        /// </summary>
        public static void QueueGetReportPacket(out byte[] Packet, int ReportID, bool HIDSharpPacket, int DeviceLayer, int SlaveAddress)
        {
            // This function queues up a get report packet
            int index;
            int Checksum;
            int ii;
            int PacketLength;
            int DeviceAddress;

            index = 0;

            // A sharp request is '#', DeviceLayer in the high nibble over 3, SlaveAddress, 1,
            // report ID, checksum. Its six writes exactly fill the array.
            if (HIDSharpPacket)
            {
                Packet = new byte[6];
                DeviceAddress = DeviceLayer;
                TXENQ(ref Packet, ref index, 0x23); // '#' start-of-packet character
                TXENQ(ref Packet, ref index, (byte)((DeviceAddress * 16) + 3));
                TXENQ(ref Packet, ref index, (byte)SlaveAddress);
                TXENQ(ref Packet, ref index, 1);
                TXENQ(ref Packet, ref index, (byte)ReportID);

                // Calculate the check sum
                Checksum = 0;
                // The checksum covers every byte written so far, the start character included.
                for (ii = 0; ii <= index - 1; ii++)
                {
                    Checksum = Checksum + Packet[ii];
                }
                Checksum = Checksum & 0xff;

                TXENQ(ref Packet, ref index, (byte)(Checksum));
            }
            else
            {
                Packet = new byte[5];
                TXENQ(ref Packet, ref index, 0x7e);
                PacketLength = 3;
                if (DeviceLayer != 0)
                {
                    // address is for a slave unit
                    PacketLength += (SlaveAddress + 1) * 16;
                }
                TXENQ(ref Packet, ref index, (byte)(PacketLength));
                TXENQ(ref Packet, ref index, 1);
                TXENQ(ref Packet, ref index, (byte)ReportID);

                // Calculate the check sum
                Checksum = 0;
                for (ii = 0; ii <= index - 1; ii++)
                {
                    Checksum = Checksum + Packet[ii];
                }
                Checksum = Checksum & 0xff;

                TXENQ(ref Packet, ref index, (byte)(Checksum));
            }
        }

        /// <summary>
        /// Same layouts as QueueGetReportPacket, with 4 in place of 3 in the address byte, a length
        /// byte of nDataBytes + 1 that counts the report ID, and nDataBytes data bytes before the
        /// checksum. For example, four data bytes give 9 plain or 10 sharp bytes. Returns the
        /// number of bytes written.
        /// </summary>
        public static object QueueSetReportPacket(out byte[] Packet, int ReportID, int nDataBytes, ref byte[] DataArray, bool HIDSharpPacket, int DeviceLayer, int SlaveAddress)
        {
            // This function queues up a set report packet
            int index;
            int Checksum;
            int ii;
            int PacketLength;
            int unitaddress;

            index = 0;
            byte DeviceAddress = 0;
            if (HIDSharpPacket)
            {
                Packet = new byte[6 + nDataBytes];
                DeviceAddress = (byte)DeviceLayer;
                TXENQ(ref Packet, ref index, 0x23); // '#' start-of-packet character
                TXENQ(ref Packet, ref index, (byte)((DeviceAddress * 16) + 4));
                TXENQ(ref Packet, ref index, (byte)SlaveAddress);
                TXENQ(ref Packet, ref index, (byte)(nDataBytes + 1));
                TXENQ(ref Packet, ref index, (byte)ReportID);

                for (ii = 0; ii < nDataBytes; ii++)
                {
                    TXENQ(ref Packet, ref index, DataArray[ii]);
                }

                // Calculate the check sum
                Checksum = 0;
                for (ii = 0; ii <= index - 1; ii++)
                {
                    Checksum = Checksum + Packet[ii];
                }
                Checksum = Checksum & 0xff;

                TXENQ(ref Packet, ref index, (byte)(Checksum));
            }
            else
            {
                Packet = new byte[5 + nDataBytes];
                TXENQ(ref Packet, ref index, 0x7e);
                unitaddress = 4;
                if (DeviceLayer != 0)
                {
                    // address is for a slave unit
                    unitaddress += (SlaveAddress + 1) * 16;
                }
                TXENQ(ref Packet, ref index, (byte)(unitaddress));
                TXENQ(ref Packet, ref index, (byte)(nDataBytes + 1));
                TXENQ(ref Packet, ref index, (byte)ReportID);

                for (ii = 0; ii < nDataBytes; ii++)
                {
                    TXENQ(ref Packet, ref index, DataArray[ii]);
                }

                // Calculate the check sum
                Checksum = 0;
                for (ii = 0; ii <= index - 1; ii++)
                {
                    Checksum = Checksum + Packet[ii];
                }
                Checksum = Checksum & 0xff;

                TXENQ(ref Packet, ref index, (byte)(Checksum));
            }

            return index;
        }

        /// <summary>
        /// There is no bounds check. Callers size Buffer to exactly the number of writes, and one
        /// extra write throws IndexOutOfRangeException.
        /// </summary>
        public static void TXENQ(ref byte[] Buffer, ref int index, byte Data)
        {
            Buffer[index] = Data;
            index = index + 1;
        }

        public bool WritePassword()
        {
            // This sends the password hex value
            return SetReport(0x9a, "866e1942");
        }

        /// <summary>
        /// Always returns false and leaves NvrID unchanged.
        /// </summary>
        public bool ReadNvrID(int Address, int Bytes, ref string NvrID)
        {
            // This reads a unique ID from the NVR memory
            return false;
        }

        public bool ReadNvrByte(int Address, ref byte NvrByte)
        {
            // This reads a byte from NVR memory on the device
            string Value;

            // The address is sent with report 0x97 before report 0x96 transfers the byte, so the
            // two calls stay in this order.
            if (SetReport(0x97, myUtils.FXD(myUtils.Dec2Hex(Address), 4)) == false)
            {
                return false;
            }

            if (GetReport(0x96, out Value) == false)
            {
                return false;
            }

            NvrByte = myUtils.HexToByte(Value);
            return true;
        }

        public bool WriteNvrByte(int Address, byte NvrByte)
        {
            // This writes a byte to NVR memory on the device
            string Value;

            // The address goes with report 0x97 first, then the byte with report 0x96. A failed
            // address write skips the data write.
            if (SetReport(0x97, myUtils.FXD(myUtils.Dec2Hex(Address), 4)) == false)
            {
                return false;
            }

            if (SetReport(0x96, myUtils.FXD(myUtils.Dec2Hex(NvrByte), 2)) == false)
            {
                return false;
            }

            return true;
        }

        public bool ReadRamByte(int Address, ref byte RamByte)
        {
            // This reads a byte from RAM memory on the device
            string Value;

            // As with NVR, the address goes with report 0x99 before report 0x98 reads the byte.
            if (SetReport(0x99, myUtils.FXD(myUtils.Dec2Hex(Address), 4)) == false)
            {
                return false;
            }

            if (GetReport(0x98, out Value) == false)
            {
                return false;
            }

            RamByte = myUtils.HexToByte(Value);
            return true;
        }

        public bool WriteRamByte(int Address, byte RamByte)
        {
            // This writes a byte to RAM memory on the device
            if (SetReport(0x99, myUtils.FXD(myUtils.Dec2Hex(Address), 4)) == false)
            {
                return false;
            }

            if (SetReport(0x98, myUtils.FXD(myUtils.Dec2Hex(RamByte), 2)) == false)
            {
                return false;
            }

            return true;
        }

    }
}

using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

namespace BootLoader
{
    /// <summary>
    /// Provides an interface to the .NET RS232 Serial Port.
    /// This is a general only class provide general RS232 functionality
    /// It does not have and upgrade specific functionality, that is contained in the Upgrade class
    /// The only upgrade specific functionality contained in this class is the Send packet timeout
    ///   which is used in all upgrades.
    /// </summary>
    class RS232Comm : SerialPort
    {
        bool mySNMPPassthrough = false;

        /// <summary>
        /// Set to true if using RS232 communications through an SNMP agent card.
        /// </summary>
        public bool SNMPPassthrough
        {
            get { return mySNMPPassthrough; }
            set { mySNMPPassthrough = value; }
        }        
        ~RS232Comm()
        {
            Close();
        }
        /// <summary>
        /// Initialized the serial port to use passthrough, by sending
        /// the command 'passthrough'
        /// </summary>
        /// <param name="PacketData"> Byte array to send via serial port </param>
        /// <param name="length">  Length of the byte array </param>
        public void SNMPPassthroughSend(ref byte[] PacketData, ref int length, int SNMPTimeout)
        {
            //If enabled...
            if (SNMPPassthrough)
            {
                //Convert the upgrade packet to an ASCII command for the SNMP agent
                string myTemp = "PASSTHROUGH " + myUtils.ByteArrayToHexString(PacketData, length, null) + " " + SNMPTimeout.ToString() + "\r";
                //Convert the ASCII command to a byte array to be sent
                byte[] myMessageBytes = myUtils.StringToByteArray(myTemp);
                //Set the data and length to send
                PacketData = myMessageBytes;
                length = myMessageBytes.Length;
                Debug.WriteLine("Sent=" + myTemp);
            }
            //Send the bytes to the com port
            Write(PacketData, 0, length);
        }
        public bool SNMPPassthroughReceive(int myCommTimeout, ref string hexStringData)
        {
            // One-byte scratch buffer; the receive loop reads the reply a single byte at a time.
            byte[] myPacketData = new byte[2];
            byte[] myReceivedText = new byte[400];
            byte[] myReceivedTextEcho = new byte[400];
            int myReceivedType = 0;

            hexStringData = "";

            int echoEnded = 0;
            while (true)
            {

                // Each byte gets the full myCommTimeout, so a reply that keeps trickling in can
                // take far longer than myCommTimeout overall.
                int myBytesReceived = BlockingRead(myPacketData, 0, 1, myCommTimeout);

                //Timed out on a packet
                if (myBytesReceived < 1)
                {
                    Debug.WriteLine("Failed Packet=" + myUtils.HexStringToASCIIString(hexStringData));
                    hexStringData = "";
                    return false;
                }
                //End process if...
                if (echoEnded == 0)
                {
                    //Bounds check
                    if (myReceivedType >= 400)
                    {
                        Debug.WriteLine("OVERFLOW Failed Packet=" + myUtils.HexStringToASCIIString(hexStringData));
                        hexStringData = "";
                        return false;
                    }
                    myReceivedTextEcho[myReceivedType] = myPacketData[0];
                    myReceivedType++;
                    //The SNMP agent always sends a linefeed character to end the echo sent.
                    if (myPacketData[0] == 0x0A)
                    {
                        Debug.WriteLine("Echoed Send=" + myUtils.ByteArrayToString(myReceivedTextEcho));
                        echoEnded = 1;
                        // Index is reset so the echo buffer can be reused; the response itself is
                        // collected in hexStringData.
                        myReceivedType = 0;
                    }
                }
                else
                {
                    //Keep it going, appending the string only the response
                    hexStringData += myUtils.ByteArrayToHexString(myPacketData, 1, null);
                    //If the response string ends IN      'CRLF>' or 'CRLF<' ...
                    if (hexStringData.Contains("0D0A2420") || hexStringData.Contains("0D0A243E"))
                    {
                        // A doubled CRLF before the prompt is trimmed as 6 characters, otherwise
                        // 4, once the hex has been turned back into ASCII.
                        if (hexStringData.Contains("0D0A0D0A243E"))
                        {
                            //Trim the end
                            hexStringData = myUtils.HexStringToASCIIString(hexStringData);
                            Debug.WriteLine("Response=" + hexStringData);
                            hexStringData = hexStringData.Substring(0, hexStringData.Length - 6);
                        }
                        else
                        {
                            //Trim the end
                            hexStringData = myUtils.HexStringToASCIIString(hexStringData);
                            Debug.WriteLine("Response=" + hexStringData);
                            hexStringData = hexStringData.Substring(0, hexStringData.Length - 4);
                        }
                        //We dont continue until the OK is received

                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Send a buffer and get a response in the form of a buffer
        /// </summary>
        /// <param name="myCommPort">Name of the port, ie 'COM3'</param>
        /// <param name="myBaudRate">Baud rate of the port</param>
        /// <param name="myCommTimeout">Timeout in ms</param>
        /// <param name="hexStringData">Data to be sent in hex, minimum 1 char, ie. "08"</param>
        /// <returns>True if there is a valid sendget</returns>
        public bool SendGetRs232Hex(string myCommPort, string myBaudRate, int myCommTimeout, ref string hexStringData)
        {
            if (mySNMPPassthrough)
            {
                try
                {
                    // The port is reopened on each call so the baud rate, name and timeout set
                    // below take effect.
                    if (IsOpen) Close();

                    bool IsConversionGood = false;
                    BaudRate = myUtils.StringToInt(myBaudRate, out IsConversionGood);
                    PortName = myCommPort;
                    ReadTimeout = myCommTimeout;
                    //Open...
                    Open();
                    // Stale bytes in the input buffer would otherwise be read as the start of the
                    // echo.
                    DiscardInBuffer();
                    //Convert the string to hex
                    byte[] myPacketBytes = myUtils.HexStringToByteArray(hexStringData);
                    if (myPacketBytes == null)
                    {
                        Close();
                        return false;
                    }
                    //Set the data and length to send
                    int myLength = myPacketBytes.Length;

                    // The 250 is passed to the agent as its own timeout inside the PASSTHROUGH
                    // command; it is separate from myCommTimeout.
                    SNMPPassthroughSend(ref myPacketBytes, ref myLength, 250);                    

                    string rcvdata="";
                    if (SNMPPassthroughReceive(myCommTimeout, ref rcvdata) == true)
                    {
                        hexStringData = rcvdata;
                        Close();
                        return true;
                    }

                    Close();
                    return false;
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error attempting to connect:" + e.Message);
                    Close();
                    return false;
                }
            }
            else
                return BaseSendGetRs232Hex(myCommPort, myBaudRate, myCommTimeout, ref hexStringData);
        }

        /// <summary>
        /// Set the baud rate of the SNMP passthrough control port
        /// </summary>
        /// <param name="myCommPort">Comm port ie 'COM9'</param>
        /// <param name="myBaudRate">Baud rate ie "0019200"</param>
        /// <param name="myCommTimeout"></param>
        /// <param name="BaudRate"></param>
        public void SetSNMPPassBaudRate(string myCommPort, string myBaudRate, int myCommTimeout, int BaudRate)
        {
            // Sent through the base path and not wrapped in PASSTHROUGH, because this command is
            // for the agent card itself.
            string myData = myUtils.ASCIIStringToHexString("passsetbaud " + BaudRate.ToString() + "\r");
            //Perform the send get
            if (BaseSendGetRs232Hex(myCommPort, myBaudRate, myCommTimeout, ref myData) == false)
            {
                Debug.WriteLine("SetSNMPPassBaudRate FAILED.");
                return;
            }
            Debug.WriteLine("SetSNMPPassBaudRate Changed baud rate to:" + BaudRate.ToString());
        }

        /// <summary>
        /// Blocks the Read sequence until the entire thing is read.
        /// Threshold is set in the base readhexa.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public int BlockingRead(byte[] buffer, int offset, int count, int timeout)
        {
            try
            {
                // Polls every 10 ms, so timeout is in ms and rounds down; a timeout under 10 skips
                // straight to the leftover check.
                for (int i = 0; i < timeout / 10; i++)
                {
                    if (BytesToRead >= count)
                    {
                        return Read(buffer, offset, count);

                    }
                    else
                    {
                        Thread.Sleep(10);
                    }
                }

                // After the wait, any partial data is returned. It is read at index 0 whatever
                // offset was given, and may be fewer than count bytes.
                if (BytesToRead >= 1)
                {
                    return (Read(buffer, 0, BytesToRead));
                }
            }
            catch (Exception exc)
            {
                Debug.Write("Exception: " + exc.Message + Environment.NewLine + "Method: " + exc.TargetSite.Name);
                return 0;
            }
            return 0;
        }


        /// <summary>
        /// Send a buffer and get a response in the form of a buffer
        /// </summary>
        /// <param name="myCommPort">Name of the port, ie 'COM3'</param>
        /// <param name="myBaudRate">Baud rate of the port</param>
        /// <param name="myCommTimeout">Timeout in ms</param>
        /// <param name="hexStringData">Data to be sent in hex, minimum 1 char, ie. "08"</param>
        /// <returns>True if there is a valid sendget</returns>
        private bool BaseSendGetRs232Hex(string myCommPort, string myBaudRate, int myCommTimeout, ref string hexStringData)
        {
            byte[] sendBytes;
            // At most 256 bytes of reply are captured per exchange.
            byte[] bufferBytes = new byte[256];
            bool IsConversionGood = false;

            // if already open close it...
            if (IsOpen) Close();

            try
            {
                try
                {
                    IsConversionGood = false;
                    BaudRate = myUtils.StringToInt(myBaudRate, out IsConversionGood);
                    PortName = myCommPort;
                    ReadTimeout = myCommTimeout;

                    // Conversion happens before the port opens, so bad hex returns false without
                    // touching the port.
                    sendBytes = myUtils.HexStringToByteArray(hexStringData);
                    if (sendBytes == null)
                        return false;

                    hexStringData = "";
                    Open();
                    DiscardInBuffer();
                    Write(sendBytes, 0, sendBytes.Length);
                    Debug.WriteLine("BaseSendGetRS232Hex sent: " + myUtils.ByteArrayToHexString(sendBytes));
                    int result = BlockingRead(bufferBytes, 0, bufferBytes.Length, myCommTimeout);
                    Close();
                    if (result == 0)
                    {
                        Debug.WriteLine("BaseSendGetRS232Hex received no response.");
                        Close();
                    }
                    // A zero result resizes the buffer to empty, and hexStringData becomes the hex
                    // of no bytes.
                    Array.Resize(ref bufferBytes, result);
                    hexStringData = myUtils.ByteArrayToHexString(bufferBytes);
                    Debug.WriteLine("BaseSendGetRS232Hex received: " + hexStringData);

                    IsConversionGood = (result > 0);
                }
                catch (Exception exc)
                {
                    Debug.Write("Exception: " + exc.Message + Environment.NewLine + "Method: " + exc.TargetSite.Name);
                    hexStringData = "";
                    IsConversionGood = false;
                    Close();
                }
            }
            finally
            {
                Close();
            }
            // False after an exception or when no reply arrived.
            return IsConversionGood;
        }

    }
}

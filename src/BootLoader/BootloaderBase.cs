/*
 * Drives a device bootloader to erase, program, read back and verify a memory image held in a
 * VirtualPIC, through a command channel that subclasses supply via EasyBootCommand and the other
 * abstract members. The base class builds three-byte addresses, splits memory into packets and
 * reads the status codes, where 1 means success. Write calls Erase first. It then sends program
 * memory through WriteFlashPacket, which reads back each packet to check it, and then writes
 * EEPROM, ID locations and config words in that order. Read fills new program memory and EEPROM
 * arrays and the config words from the device. Memory layout comes from named BootSegs items, and
 * progress and checkbox state are shared with MainForm.mfref.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
namespace BootLoader
{
    /// <summary>
    /// This is an abstract class that the device subclasses from. There is a subclass for each device that implements a Bootloader
    /// </summary>
    public abstract class BootloaderBase : IBootloader
    {
        // Enum's ======================================================================================================================
        public enum BootCommands : byte
        {
            /// <summary>
            /// Command codes are sent as the enum's byte value. This class sends only the flash,
            /// EEDATA and config read, write and erase commands; READ_VERSION, READ_NVRID and the
            /// two reset codes are not used here.
            /// </summary>
            READ_VERSION = 0x00,
            READ_FLASH = 0x01,
            WRITE_FLASH = 0x02,
            ERASE_FLASH = 0x03,
            READ_EEDATA = 0x04,
            WRITE_EEDATA = 0x05,
            READ_CONFIG = 0x06,
            WRITE_CONFIG = 0x07,
            READ_NVRID = 0x08,
            RESETOLD = 0xFF,
            RESETAMP = 0x0F
        }

        /// <summary>
        /// Inclusive address range, in device addresses (already divided by AddressSizeMultiplier),
        /// whose read-back mismatches WriteFlashPacket may tolerate; when Enabled is false the
        /// range has no effect.
        /// </summary>
        public struct DataRange
        {
            public bool Enabled;
            public int StartAddress;
            public int EndAddress;
            public DataRange(bool Enable, int StartAddr, int EndAddr)
            {
                Enabled = Enable;
                StartAddress = StartAddr;
                EndAddress = EndAddr;
            }
        }


        // Public Members
        // ==================================================================================	
        public  bool MyDeviceDetected;
        /// <summary>
        /// Packet size in bytes for Write and chunk size for program memory in Read; it must be
        /// positive before either runs, since it is both the array size and the loop step.
        /// </summary>
        public int BytesPerWrite;
        public abstract void Dispose();
        public abstract bool FindDevice();
        /// <summary>
        /// Abstract transport members; the base class itself never calls FindDevice,
        /// VerifyStillConnected or Dispose.
        /// </summary>
        public abstract bool VerifyStillConnected();
        private bool MyUseAmpPacket;
        private int MyDeviceLayer;
        private int MyDeviceAddress;
        /// <summary>
        /// Plain wrappers over the private fields; UseAmpPacket, DeviceLayer and DeviceAddress are
        /// not read anywhere in this class.
        /// </summary>
        public bool DeviceDetected
        {
            get { return MyDeviceDetected; }
            set { MyDeviceDetected = value; }
        }
        public bool UseAmpPacket
        {
            get { return MyUseAmpPacket; }
            set { MyUseAmpPacket = value; }
        }
        public int DeviceLayer
        {
            get { return MyDeviceLayer; }
            set { MyDeviceLayer = value; }
        }
        public int DeviceAddress
        {
            get { return MyDeviceAddress; }
            set { MyDeviceAddress = value; }
        }

        // ==================================================================================	
        // Polymorphic functions defined in the subclass for the respective device type 
        // ==================================================================================	
        public abstract bool ReadVersionNumber(ref double VersionNumber, ref bool DeviceIsPassthroughSlave);
        /// <param name="vpic"></param>
        /// <param name="PartNumber">Raw bytes converted to string  "00" to "FF"</param>
        /// <returns></returns>
        public bool ReadPartnumber(ref VirtualPIC vpic, ref string PartNumber)
        {           // Look at the bootloader application to find the part number 

            uint Status;
            byte[] ReadBuffer = new byte[8];

            PartNumber = "";

            // The part number is stored in the bootloader's own flash at the address given by the
            // FWPNUMProgMemAddress segment item; for example 0x1234 is sent as the address bytes
            // 0x00, 0x12, 0x34.
            int PartAddress = vpic.BootSegs.GetNamedItem("FWPNUMProgMemAddress").Value;
            {
                // Asks for 8 bytes, but only the first four are used below.
                Status = EasyBootCommand(BootCommands.READ_FLASH, 0x08, new byte[] { 
                                0x00, 
                                (byte)((PartAddress / 0x100) % 0x100),
                                (byte)(PartAddress % 0x100)}, null, ref ReadBuffer, false);
                // On a transport failure the progress bar is hidden, and PartNumber stays as the
                // empty string set above.
                if (Status != 1)
                {
                    MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                    return false;
                }

                // Each byte is XORed with 0x19 before hex conversion, so a returned 0x1A becomes
                // 0x03; the four two-digit pieces are concatenated in read order.
                PartNumber = myUtils.Dec2Hex((ushort)(ReadBuffer[0x00] ^ 0x19)); // Byte 1
                PartNumber += myUtils.Dec2Hex((ushort)(ReadBuffer[0x01] ^ 0x19)); // Byte 2
                PartNumber += myUtils.Dec2Hex((ushort)(ReadBuffer[0x02] ^ 0x19)); // Byte 3
                PartNumber += myUtils.Dec2Hex((ushort)(ReadBuffer[0x03] ^ 0x19)); // Byte 4
            }
            return true;
        } // bool ReadPartnumber	


        /// <summary>
        /// Returns 1 on success, 2 if Erase fails, the WriteFlashPacket status if a program memory
        /// packet fails, 3 for an EEPROM write/read/compare failure, 4 for an ID location mismatch
        /// and 5 for a config word mismatch; every exit hides the progress bar.
        /// </summary>
        public uint Write(ref VirtualPIC vpic)
        {           // Pack the vbinfilearray as series of data packets 

            byte[] AddressArray = new byte[3];
            byte[] InputData = new byte[BytesPerWrite];
            byte[] ReadBuffer = null;

            uint Status;

            int Progresslevel = 0;

            // Erase must finish before any WRITE_FLASH; any non-1 result from it is reported as 2,
            // whatever its actual code was.
            Status = Erase(vpic);


            if (Status != 1)
            {
                MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                return 2; // Erase Problem
            }


            int OrgAddr = 0;
            int TotalWriteBytes = 0;
            int EndAddr = 0;
            // The progress maximum counts program memory from address 0 up to EndProgMemory, not
            // from StartProgMem, plus the EEPROM length. Progress values are offsets from OrgAddr,
            // so they stay below that maximum.
            if (vpic.ProgMem != null && vpic.WriteProgMem)
            {
                OrgAddr = vpic.BootSegs.GetNamedItem("StartProgMem").Value;
                TotalWriteBytes += vpic.BootSegs.GetNamedItem("EndProgMemory").Value + 1;
                EndAddr = vpic.BootSegs.GetNamedItem("EndProgMemory").Value + 1;
            }
            if (vpic.EEPROM != null && vpic.WriteEEPROM)
                TotalWriteBytes += vpic.EEPROM.Length;



            MainForm.mfref.AccessFormMarshal("pgb1.Minimum", "0", Color.Black);
            MainForm.mfref.AccessFormMarshal("pgb1.Maximum", TotalWriteBytes.ToString(), Color.Black);
            MainForm.mfref.AccessFormMarshal("pgb1.Value", "0", Color.Black);
            MainForm.mfref.AccessFormMarshal("pgb1.Visible", "True", Color.Black);

            // HiEnd is the last program byte. When AddressSizeMultiplier is 2 it is moved up by
            // one, so that an odd final byte still falls inside a whole packet.
            int HiAddr = vpic.BootSegs.GetNamedItem("StartProgMem").Value;
            int HiEnd = vpic.BootSegs.GetNamedItem("EndProgMemory").Value;
            if (vpic.AddressSizeMultiplier == 2)
                HiEnd++;


            // Only whole packets are sent. With HiAddr 0x800, HiEnd 0x7FFF and BytesPerWrite 64,
            // the loop runs while i < 0x7FC1, so the last packet starts at 0x7FC0 and ends at
            // 0x7FFF.
            for (int i = HiAddr; i < HiEnd + 1 - (BytesPerWrite - 1); i += BytesPerWrite)
            {
                Progresslevel++;
                // The UI is updated on every eighth packet only, to limit cross-thread marshal
                // calls.
                if ((Progresslevel % 8) == 0)
                {
                    MainForm.mfref.AccessFormMarshal("pgb1.Value", (i - OrgAddr).ToString(), Color.Black);
                }
                bool SendPacket;
                // The protected range, which Erase never blanks, is skipped; the emulated EEPROM
                // range then follows the EEPROM checkbox, and everything else is sent when
                // program memory is loaded and selected.
                if (vpic.BootSegs.GetNamedItem("StartNonErase").Enabled &&
                    ((i >= vpic.BootSegs.GetNamedItem("StartNonErase").Value) && (i <= vpic.BootSegs.GetNamedItem("EndNonErase").Value)))
                {
                    SendPacket = false;
                }
                else if (!vpic.WriteEEPROM && vpic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Enabled &&
                    ((i >= vpic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Value) && (i <= vpic.BootSegs.GetNamedItem("EndEmulatedEEPROM").Value)))
                {
                    // This branch is reached only when WriteEEPROM is false, so the emulated
                    // EEPROM area in flash is rewritten only when the EEPROM checkbox is ticked.
                    SendPacket = (MainForm.mfref.cbxEEPROM.CheckState == CheckState.Checked);
                }
                else
                {
                    SendPacket = (vpic.ProgMem != null) && vpic.WriteProgMem;
                }
                if (SendPacket)
                {
                    // The image index is a byte offset, and the device address is that offset
                    // divided by AddressSizeMultiplier. For example, i = 0x1000 with a multiplier
                    // of 2 gives 0x800, sent as 0x00, 0x08, 0x00.
                    int AdjustedOffset = i / vpic.AddressSizeMultiplier;
                    int Count = 0;
                    // Convert.ToByte throws OverflowException above 255, so device addresses must
                    // stay below 0x1000000.
                    AddressArray[0] = (Convert.ToByte((AdjustedOffset / 0x010000) % 0x10000));
                    AddressArray[1] = (Convert.ToByte((AdjustedOffset / 0x100) % 0x100));
                    AddressArray[2] = (Convert.ToByte(AdjustedOffset % 0x100));

                    // InputData is one buffer reused for every packet, and WriteFlashPacket gets
                    // it by reference before it is overwritten for the next packet.
                    for (int k = 0; k < BytesPerWrite; k++)
                    {
                        if (vpic.ProgMem[i + k] == 0xE6)
                            Count++;							// empty
                        InputData[k] = vpic.ProgMem[i + k];
                    }
                    // A packet whose every byte is 0xE6 is not sent; the erase has already run, so
                    // that flash is left as Erase left it.
                    if (Count == BytesPerWrite)
                    {
                        // Nothing to do. Continue the loop
                    }
                    else
                    {
                        // Built in device addresses. For example, ConfigBytesAddress 0x1FFF8 with
                        // 8 config bytes and a multiplier of 1 gives 0x1FFF8 to 0x20000, and the
                        // range is active only when ConfigBytesInFlash equals 1.
                        DataRange ignore = new DataRange(vpic.BootSegs.GetNamedItem("ConfigBytesInFlash").Value == 1, vpic.BootSegs.GetNamedItem("ConfigBytesAddress").Value / vpic.AddressSizeMultiplier, (vpic.BootSegs.GetNamedItem("ConfigBytesAddress").Value + vpic.BootSegs.GetNamedItem("NumberOfConfigBytes").Value) / vpic.AddressSizeMultiplier);


                        Status = WriteFlashPacket(AddressArray, InputData, ignore);

                        // Passes through WriteFlashPacket's own code, for example 5 or 0x19 for a
                        // verify failure, or a transport code.
                        if (Status != 1)
                        {
                            MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                            return Status;
                        } // Status != 1

                    }

                }


            } // for i

            // ==========================================================================================
            // EEPROM programming 	
            // ==========================================================================================
            #region "Eeprom"


            if (vpic.EEPROM != null)
                if (vpic.WriteEEPROM)
                {
                    // Real EEPROM is written only on devices without an emulated EEPROM segment;
                    // emulated EEPROM is part of the flash loop above.
                    if (!vpic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Enabled)
                    {
                        // EEPROM progress continues from where program memory progress ended.
                        MainForm.mfref.AccessFormMarshal("pgb1.Value", (EndAddr - OrgAddr).ToString(), Color.Black);
                        {


                            for (int i = 0; i < vpic.EEPROM.Length; )
                            {
                                // EEPROM entries are shorts, and any value of 0x100 or more marks
                                // an unused address. Those entries are skipped one at a time, and
                                // runs of used values are sent together.
                                if (vpic.EEPROM[i] < 0x100)
                                {
                                    int valcount = 0;
                                    // A run stops at 16 values, at the array end or at the first
                                    // unused entry. For example, [0x12, 0x34, 0x1FF, 0x56] gives a
                                    // 2-byte write at 0, skips index 2, then a 1-byte write at 3.
                                    for (int j = 0; j < 16; j++)
                                    {
                                        if (i + j > vpic.EEPROM.Length - 1)
                                            break;
                                        if (vpic.EEPROM[i + j] < 0x100)
                                            valcount++;
                                        else
                                            break;
                                    }

                                    byte[] tmpbuffer = new byte[valcount];

                                    for (int j = 0; j < valcount; j++)
                                    {
                                        tmpbuffer[j] = (byte)vpic.EEPROM[i + j];
                                    }
                                    // The EEPROM index itself is the device address, with no
                                    // AddressSizeMultiplier scaling.
                                    AddressArray[0] = (Convert.ToByte((i / 0x010000) % 0x10000));
                                    AddressArray[1] = (Convert.ToByte((i / 0x100) % 0x100));
                                    AddressArray[2] = (Convert.ToByte(i % 0x100));

                                    // Each run is written, then read back with the same length and
                                    // compared byte for byte; any of the three failures returns 3.
                                    Status = EasyBootCommand(BootCommands.WRITE_EEDATA, 0x00, AddressArray, tmpbuffer, ref ReadBuffer, false);
                                    if (Status != 1)
                                    {
                                        MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                                        return 0x03;
                                    }
                                    // verify by bootloader read..
                                    Status = EasyBootCommand(BootCommands.READ_EEDATA, Convert.ToByte(tmpbuffer.Length), AddressArray, null, ref ReadBuffer, false);
                                    if (Status != 1)
                                    {
                                        MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                                        return 0x03;
                                    }
                                    if (!Compare(ReadBuffer, tmpbuffer))
                                    {
                                        MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                                        return 0x03;
                                    }
                                    MainForm.mfref.AccessFormMarshal("pgb1.Value", (i + EndAddr - OrgAddr).ToString(), Color.Black);
                                    // Moves past the whole run, so the next pass starts at the
                                    // unused entry or at the next run of up to 16.
                                    i += valcount;
                                }
                                else
                                    i++;

                            }

                        }

                    }
                }
            #endregion "Eeprom"					

            // ==========================================================================================
            // ID locs programming 	
            // ==========================================================================================
            #region "IDLocations"
            if (vpic.IDlocs != null)
                if (vpic.WriteIDLocs)
                {
                    // The ID locations go to the fixed address 0x20, 0x00, 0x00.
                    AddressArray[0] = 0x20;
                    AddressArray[1] = 0x00;
                    AddressArray[2] = 0x00;
                    byte[] tmpbuff = new byte[16];
                    // The data is padded to exactly 16 bytes with 0xFF, so the 0x10-byte read-back
                    // can be compared with it.
                    for (int i = 0; i <= 0xF; i++)
                    {
                        if (i < vpic.IDlocs.Length)
                        {
                            tmpbuff[i] = vpic.IDlocs[i];
                        }
                        else
                        {
                            tmpbuff[i] = 0xFF;
                        }
                    }
                    // The statuses of these three calls are not checked; only the read-back
                    // comparison decides whether 4 is returned.
                    EasyBootCommand(BootCommands.ERASE_FLASH, 0x00, AddressArray, null, ref  ReadBuffer, false);
                    EasyBootCommand(BootCommands.WRITE_FLASH, 0x00, AddressArray, tmpbuff, ref  ReadBuffer, false);
                    EasyBootCommand(BootCommands.READ_FLASH, 0x10, AddressArray, null, ref  ReadBuffer, false);
                    if (!Compare(ReadBuffer, tmpbuff))
                    {
                        MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                        return 0x04;
                    }
                }
            #endregion //"IDLocations"
            // ==========================================================================================
            // Config words programming 	
            // ==========================================================================================
            #region "ConfigWords"
            if (vpic.ConfigWords != null)
                if (vpic.WriteConfigWords)
                {
                    // The config words go to the fixed address 0x30, 0x00, 0x00.
                    AddressArray[0] = 0x30;
                    AddressArray[1] = 0x00;
                    AddressArray[2] = 0x00;

                    Status = EasyBootCommand(BootCommands.WRITE_CONFIG, 0, AddressArray, vpic.ConfigWords, ref ReadBuffer, false);

                    // Compares whatever WRITE_CONFIG left in ReadBuffer with the image's config
                    // words; the Status from the write is not tested.
                    if (!Compare(ReadBuffer, vpic.ConfigWords))
                    {
                        MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                        return 0x05;
                    }

                }
            #endregion "ConfigWords"

            MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
            return 1; // All done Hooray

        } // Write     


        /// <summary>
        /// Fills vpic.ProgMem, and vpic.EEPROM and vpic.ConfigWords where they apply, from the
        /// device. Returns 1, or the first non-1 transport status after hiding the progress bar.
        /// </summary>
        public uint Read(ref VirtualPIC vpic)

        {				// Read program memory, EEPROM and config bytes from the device

            // A new zeroed array replaces any loaded image. Bytes below StartProgMem, or all of it
            // when WriteProgMem is false, stay zero.
            vpic.ProgMem = new byte[vpic.BootSegs.GetNamedItem("TotalFlashSize").Value];

            int inp = BytesPerWrite;

            uint Status = 0;
            byte[] ReadBuffer = new byte[inp];

            MainForm.mfref.AccessFormMarshal("pgb1.Minimum", "0", Color.Black);
            MainForm.mfref.AccessFormMarshal("pgb1.Maximum", vpic.BootSegs.GetNamedItem("TotalFlashSize").Value.ToString(), Color.Black);
            MainForm.mfref.AccessFormMarshal("pgb1.Value", "0", Color.Black);
            MainForm.mfref.AccessFormMarshal("pgb1.Visible", "True", Color.Black);

            int OrgAddr = vpic.BootSegs.GetNamedItem("StartProgMem").Value;
            if (vpic.WriteProgMem)
                for (int i = OrgAddr; i < vpic.ProgMem.Length - 1; i += inp)
                {
                    MainForm.mfref.AccessFormMarshal("pgb1.Value", i.ToString(), Color.Black);
                    // Shortens the final chunk so it does not read past the array end. For
                    // example, with TotalFlashSize 0x8010 and i = 0x8000 the last read is 0x10
                    // bytes.
                    if (i + inp > vpic.BootSegs.GetNamedItem("TotalFlashSize").Value - 1)
                        inp = vpic.BootSegs.GetNamedItem("TotalFlashSize").Value - i;
                    // The address byte math here uses a plain cast after % 0x100, unlike Write, so
                    // large addresses wrap instead of throwing.
                    int hiaddr = i / vpic.AddressSizeMultiplier;
                    {
                        Status = EasyBootCommand(BootCommands.READ_FLASH, (byte)inp, new byte[] { 
                                        (byte)((hiaddr / 0x10000) % 0x100),
                                        (byte)((hiaddr / 0x100) % 0x100),
                                        (byte)(hiaddr % 0x100)}, null, ref ReadBuffer, false);

                        if (Status != 1)
                        {
                            MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                            return Status;
                        }
                        for (int j = 0; j < inp; j++)
                        {
                            vpic.ProgMem[i + j] = ReadBuffer[j];
                        }
                    }
                }

            #region "Eeprom"
            // EEPROM is read only when no emulated EEPROM segment exists; otherwise vpic.EEPROM is
            // left as it was.
            if (!vpic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Enabled)
            {
                vpic.EEPROM = new short[vpic.BootSegs.GetNamedItem("NumberOfEEPROMBytes").Value];
                // EEPROM is read in 32-byte chunks, with the last chunk shortened to the remaining
                // length; a 0x100-byte EEPROM takes 8 reads.
                inp = 0x20;
                for (int i = 0; i < vpic.EEPROM.Length - 1; i += inp)
                {
                    if (i + inp > vpic.EEPROM.Length)
                        inp = vpic.EEPROM.Length - i;
                    // The upper address byte is always 0, so only EEPROM offsets up to 0xFFFF are
                    // addressable.
                    Status = EasyBootCommand(BootCommands.READ_EEDATA, (byte)inp, new byte[] {
		    				    0x00,
                                (byte)((i / 0x100) % 0x100),
                                (byte)(i % 0x100)}, null, ref ReadBuffer, false);


                    if (Status != 1)
                    {
                        MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                        return Status;
                    }
                    for (int j = 0; j < inp; j++)
                    {
                        vpic.EEPROM[i + j] = ReadBuffer[j];
                    }
                }
            }

            #endregion	//eeprom

            // ==========================================================================================
            // Config words reading 	
            // ==========================================================================================
            int configAddress = vpic.BootSegs.GetNamedItem("ConfigBytesAddress").Value;
            int configSize = vpic.BootSegs.GetNamedItem("NumberOfConfigBytes").Value;
            // Config bytes are read only when their address is at or above 0x100000. For example,
            // 0x300000 is sent as 0x30, 0x00, 0x00.
            if (configAddress >= 0x100000)
            {
                byte[] addy = new byte[3];
                addy[0] = (byte)((configAddress & 0xFF0000) >> 16);
                addy[1] = (byte)((configAddress & 0x00FF00) >> 8);
                addy[2] = (byte)(configAddress & 0x0000FF);
                // A 64-byte array is allocated, but only the first 14 bytes are copied, whatever
                // configSize was requested.
                vpic.ConfigWords = new byte[64];
                Status = EasyBootCommand(BootCommands.READ_CONFIG, (byte)configSize, addy, null, ref ReadBuffer, false);
                if (Status != 1)
                {
                    MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                    return Status;
                }
                for (int j = 0; j <= 13; j++)
                {
                    vpic.ConfigWords[j] = ReadBuffer[j];
                }
            }


            MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
            return 1;	// All done Hooray

        }			// Read


        /// <summary>
        /// Erases each EraseBlockSize block from StartProgMem up to TotalFlashSize that the checks
        /// below select, sending one ERASE_FLASH of length 1 per block. Returns 1 or the first
        /// failing status.
        /// </summary>
        public uint Erase(VirtualPIC vpic)
        {            // Loop through the VPics memory and erase ALL the ErasableBlockSize blocks   

            uint Status;
            byte[] AddressArray = new byte[3];
            byte[] ReadBuffer = null;
            Status = 0;

            // The progress bar range is set directly on the UI thread and blocks until done, so
            // the per-block marshal calls below start from a ready bar.
            MainForm.mfref.UIBlockingInvoke((MethodInvoker)delegate()
            {
                MainForm.mfref.pgb1.Minimum = vpic.BootSegs.GetNamedItem("StartProgMem").Value;
                MainForm.mfref.pgb1.Maximum = vpic.BootSegs.GetNamedItem("TotalFlashSize").Value + vpic.BootSegs.GetNamedItem("NumberOfEEPROMBytes").Value;
                MainForm.mfref.pgb1.Value = MainForm.mfref.pgb1.Minimum;
                MainForm.mfref.pgb1.Visible = true;
            });
            int s = vpic.BootSegs.GetNamedItem("StartProgMem").Value;
            // EraseBlockSize must be positive, since it is the loop step; the choice below looks
            // only at each block's start address e.
            for (int e = s; e < vpic.BootSegs.GetNamedItem("TotalFlashSize").Value; e += vpic.BootSegs.GetNamedItem("EraseBlockSize").Value)
            {
                MainForm.mfref.AccessFormMarshal("pgb1.Value", e.ToString(), Color.Black);
                bool EraseBlock;
                // The protected range is never erased, which is why Write skips it too.
                if (vpic.BootSegs.GetNamedItem("StartNonErase").Enabled &&
                    ((e >= vpic.BootSegs.GetNamedItem("StartNonErase").Value) && (e <= vpic.BootSegs.GetNamedItem("EndNonErase").Value)))
                {
                    EraseBlock = false;
                }
                else if (!vpic.WriteEEPROM && vpic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Enabled &&
                    ((e >= vpic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Value) && (e <= vpic.BootSegs.GetNamedItem("EndEmulatedEEPROM").Value)))
                {
                    EraseBlock = (MainForm.mfref.cbxEEPROM.CheckState == CheckState.Checked);
                }
                else
                {
                    // Unlike Write's final case, this checks the Program checkbox rather than
                    // ProgMem and WriteProgMem.
                    EraseBlock = (MainForm.mfref.cbxProgram.CheckState == CheckState.Checked);
                }
                if (EraseBlock)
                {
                    // A byte offset is converted to a device address the same way as in Write,
                    // with the same limit: Convert.ToByte throws above 255.
                    int bi = e / vpic.AddressSizeMultiplier;
                    AddressArray[0] = (Convert.ToByte((bi / 0x010000) % 0x10000));
                    AddressArray[1] = (Convert.ToByte((bi / 0x100) % 0x100));
                    AddressArray[2] = (Convert.ToByte(bi % 0x100));
                    Status = EasyBootCommand(BootCommands.ERASE_FLASH, 1, AddressArray, null, ref ReadBuffer, false);
                    if (Status != 1)
                    {
                        MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
                        return Status;
                    }
                }
            }
            MainForm.mfref.AccessFormMarshal("pgb1.Visible", "False", Color.Black);
            return 1;
        } // erase		
        /// <summary>
        /// Read the NVRId of a device
        /// </summary>
        /// <param name="nvrid"></param>
        /// <returns></returns>
        public abstract bool ReadNvrId(ref String nvrid);
        public abstract bool ReadNvrByte(byte[] address, ref byte NvrByte);
        // Private methods ==============================================================================================================

        /// <summary>
        /// This routine writes a command and then checks to see whether the command was actually carried out.  If it wasn't it tries again until
        /// a maximum number of tries is reached.
        /// </summary>
        private uint WriteFlashPacket(byte[] address, byte[] data, DataRange IgnoreRegion)
        {							// Send the packet and confirm if the device is OK with it
            uint Status = 0;
            int addr;
            byte[] inbuff = null;
            // Number of read-back attempts. A failed read or a mismatch uses one attempt, and the
            // data is written only once.
            int MaxTries = 3;

            // SuppressRead is true for the write; the result is checked by the separate READ_FLASH
            // below.
            Status = EasyBootCommand(BootCommands.WRITE_FLASH, Convert.ToByte(data.Length), address, data, ref inbuff, true);

            if (Status != 1)
            {							// We got an error in the BOOT EasyCommand
                return Status;
            }
            else
            {
                bool done = false;
                for (int i = 0; i < MaxTries; i++)
                {
                    Status = EasyBootCommand(BootCommands.READ_FLASH, Convert.ToByte(data.Length), address, null, ref inbuff, false);
                    if (Status != 1)
                    {		// We got an error in the BOOT EasyCommand                      
                        continue;
                    }

                    if (!Compare(inbuff, data))
                    {
                        // Rebuilds the packet's device start address from the three address bytes
                        // so it can be checked against the ignore range.
                        addr = (address[0] * 0x10000) + (address[1] * 0x100) + (address[2]);
                        // The ignore region applies only when the packet's end address falls
                        // inside it; bytes outside the region must still match.
                        if (IgnoreRegion.Enabled && addr + data.Length >= IgnoreRegion.StartAddress && addr + data.Length <= IgnoreRegion.EndAddress) // check to see if part verification failure is in the ignore region (ie we are writing the e2 config bits)
                        {
                            // Within the ignore range, mismatches are tolerated; any byte outside
                            // it that differs sets Status to 5 and uses another attempt.
                            for (int j = 0; j < data.Length; j++)   // deal with intersection of ignore region and data 
                            {
                                if (addr + j >= IgnoreRegion.StartAddress && addr + j <= IgnoreRegion.EndAddress)
                                {
                                }
                                else
                                {
                                    if (inbuff[j] != data[j])
                                        Status = 5; // Verification error
                                }
                            }
                            if (Status == 5) continue;
                            done = true;
                            Status = 1;
                            break;                              // data is bad but in the ignore region                   
                        }
                        // A mismatch with the packet end outside the ignore range counts as a
                        // failed attempt.
                        Status = 5; // Verification error
                    }
                    else
                    {
                        done = true;
                        Status = 1;
                        break;                         // success	
                    }
                }
                if (done) return 1;
                // A leftover status of 1 is turned into 0x19, so a verify that never succeeded is
                // not reported as success.
                if (Status == 1) Status = 0x19; // Write verification error
                return Status;

            } // Status != 1

        } // WriteFlashPacket

        /// <summary>
        /// A new instance starts with no device detected until a subclass detects one.
        /// </summary>
        protected BootloaderBase()
        {
            MyDeviceDetected = false;
        }
        /// <summary>
        /// The transport primitive that the base class's Erase, Write and Read all go through.
        /// Callers here that check the result treat 1 as success, and read data comes back in
        /// dataout.
        /// </summary>
        public abstract uint EasyBootCommand(
                           BootCommands CMD, 
                           byte length, 
                           byte[] address, 
                           byte[] data,
                           ref byte[] dataout,
                           bool SuppressRead);
        public abstract uint EasyCommand(
                            byte Command, 
                            int rxlength, 
                            byte[] data,  
                            out byte[] dataout,
                            bool SuppressRead);
        public abstract uint SendReceivePacket(
                            ref byte[] SendData, 
                            uint SendLength,
                            ref byte[] ReceiveData, 
                            ref int ReceiveLength,
                            byte Command, 
                            bool SuppressRead);
        public abstract uint PacketToDevice(byte[] SendData, byte Command); 
        public abstract bool PacketFromDevice(ref byte[] inputReportBuffer, ref int bytesread, int receivedelay);

        public abstract uint ResetBootloader();

        /// <summary>
        /// Arrays are equal only if both are non-null, have the same length and match byte for
        /// byte; a null read-back buffer therefore counts as a mismatch.
        /// </summary>
        private bool Compare(byte[] array1, byte[] array2)
        {
            if (array1 == null || array2 == null)
            {
                return false;
            }

            if (array1.Length != array2.Length)
            {
                return false;
            }

            for (int i = 0; i < array1.Length; ++i)
            {
                if (array1[i] != array2[i])
                {
                    return false;
                }
            }
            return true;
        }

        public abstract bool WriteNvrByte(byte[] address, byte[] NvrByte);
        public abstract bool ReadNvrByte(short address, out byte NvrByte);
        public abstract bool WriteNvrByte(short address, byte NvrByte);
    }

}

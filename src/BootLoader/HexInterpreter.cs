/*
 * Loads a hex image into a VirtualPIC, writes it back out as a hex file, and imports or exports a
 * device's EEPROM as a tab-separated NVR text file. ReadHEX reads the hex file twice. The first
 * pass pulls only the boot info table (extended address 0x81) so the VirtualPIC can parse its
 * layout. The second pass fills program memory, EEPROM, ID locations and config words, which are
 * then trimmed to the sizes the table gives. Each reader and writer opens its own stream on
 * FileName and closes it before a normal return. IsValid is reset by each read and cleared when a
 * line fails its check.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace BootLoader
{
    public class HexInterpreter
    {
        /// <summary>
        /// Upper 16 bits of the address from the last type-04 record. Only the low byte of that
        /// value is kept; each pass starts at segment 0.
        /// </summary>
        byte AddressMSB = 0;
        /// <summary>
        /// Full address of the current data record: the 16-bit record address plus AddressMSB *
        /// 0x10000 for program memory.
        /// </summary>
        int IntAddress;
        string FileName;

        /// <summary>
        /// Set to false when a hex line fails its checksum or parse, or when an NVR file lacks its
        /// header; reading continues after a bad hex line unless it is the first one.
        /// </summary>
        public bool IsValid = true;

        StreamReader hexread;
        StreamWriter hexwrite;

        public HexInterpreter(string filename)
        {
            FileName = filename;
        }

        /// <summary>
        /// Returns 0 if the first line of either pass is invalid, otherwise 1, even when a later
        /// line failed; callers must check IsValid to tell. ClearPIC runs first, so every array
        /// starts at its blank value and full size.
        /// </summary>
        public int ReadHEX(VirtualPIC pic)
        {
            hexread = new StreamReader(FileName);
            pic.ClearPIC();
            IsValid = true;
            AddressMSB = 0;
            // Only the first line is checked before the loop; if it is bad, nothing is loaded and
            // the stream is closed.
            HexLine TempLine = new HexLine(hexread.ReadLine());
            if (!TempLine.IsValid())
            {
                MessageBox.Show("Error in Hex file on line starting at: " + HexEncoding.ToString(TempLine.Address, false, false));
                IsValid = false;
                hexread.Close();
                return 0;
            }

            // The loop stops at the EOF record or at end of stream. The line read last is never
            // handled by the switch; in a well-formed file that line is the EOF record.
            while ((TempLine.Type != 0x01) && (!hexread.EndOfStream))
            {
                switch (TempLine.Type)
                {
                    case 0x00:  //Data Record
                                //Handle as data record
                        if (AddressMSB == 0x81)
                        {
                            for (int i = 0; i < TempLine.Length; i++)
                            {
                                // Boot table offset is the record's own 16-bit address, e.g.
                                // Address {0x00, 0x12} and i = 3 gives 0x15; bytes at or past 1024
                                // are dropped.
                                int target = i + TempLine.Address[1] + (256 * TempLine.Address[0]);
                                if (target >= pic.BootInfoTableBytes.Length) break;
                                pic.BootInfoTableBytes[target] = (Byte)TempLine.Data[i];
                            }
                        }
                        break;

                    case 0x01:  //EOF record
                                //Handle as EOF
                        break;

                    // AddressMSB takes only the second data byte, e.g. ":020000040030CA" has Data
                    // {0x00, 0x30}, so AddressMSB becomes 0x30.
                    case 0x04:  //Extended Linear Address Record
                                //Handle address setting
                        AddressMSB = (Byte)TempLine.Data[1];
                        break;


                    default:
                        break;
                }
                // A bad line is reported and flags IsValid but the loop keeps going, so later
                // records still load.
                TempLine = new HexLine(hexread.ReadLine());
                if (!TempLine.IsValid())
                {
                    MessageBox.Show("Error in Hex file on line starting at: " + HexEncoding.ToString(TempLine.Address, false, false));
                    IsValid = false;
                }
            }

            // Must run between the passes, since it sets AddressSizeMultiplier and the BootSegs
            // values that the second pass and the trimming below depend on.
            pic.ReadBootInfoTable();

            if (pic.AddressSizeMultiplier == 2)
            {
                // With two-byte addressing, indices 3, 7, 11 and so on are set to 0 before the
                // data pass, so only positions the file leaves unwritten keep that 0 instead of
                // 0xFF.
                for (int i = 3; i < pic.ProgMem.Length; i += 4)
                {
                    pic.ProgMem[i] = 0x00;
                }
            }

            // The stream is reopened to start the second pass from the first line; AddressMSB
            // restarts at 0, so records before any type-04 record go to program memory.
            hexread.Close();
            hexread = new StreamReader(FileName);
            IsValid = true;
            AddressMSB = 0;
            TempLine = new HexLine(hexread.ReadLine());
            if (!TempLine.IsValid())
            {
                MessageBox.Show("Error in Hex file on line starting at: " + HexEncoding.ToString(TempLine.Address, false, false));
                IsValid = false;
                hexread.Close();
                return 0;
            }

            while ((TempLine.Type != 0x01) && (!hexread.EndOfStream))
            {
                switch (TempLine.Type)
                {
                    // The record address is Address[0] * 256 + Address[1], e.g. {0x01, 0x20} gives
                    // 0x0120.
                    case 0x00:  //Data Record
                                //Handle as data record
                        IntAddress = (256 * TempLine.Address[0]) + TempLine.Address[1];

                        // Extended addresses 0x00 to 0x0F go to program memory, e.g. AddressMSB 1
                        // and record address 0x0010 land at ProgMem[0x10010].
                        if (AddressMSB <= 0x0F)
                        {
                            IntAddress += AddressMSB * 0x10000;
                            for (int i = 0; i < TempLine.Length; i++)
                            {
                                pic.ProgMem[i + IntAddress] = (Byte)TempLine.Data[i];
                            }
                        }
                        else if (AddressMSB == 0xF0)
                        {
                            // EEPROM data uses the full 16-bit record address as the index and
                            // keeps each value as Int16.
                            for (int i = 0; i < TempLine.Length; i++)
                            {
                                pic.EEPROM[i + IntAddress] = TempLine.Data[i];
                            }
                        }
                        else if (AddressMSB == 0x20)
                        {
                            // ID locations and config words are indexed by the low address byte
                            // only.
                            for (int i = 0; i < TempLine.Length; i++)
                            {
                                pic.IDlocs[i + TempLine.Address[1]] = (Byte)TempLine.Data[i];
                            }
                        }
                        else if (AddressMSB == 0x30)
                        {
                            for (int i = 0; i < TempLine.Length; i++)
                            {
                                pic.ConfigWords[i + TempLine.Address[1]] = (Byte)TempLine.Data[i];
                            }
                        }
                        else if (AddressMSB == 0x81)
                        {
                        }
                        break;

                    case 0x01:  //EOF record
                                //Handle as EOF
                        break;

                    case 0x04:  //Extended Linear Address Record
                                //Handle address setting
                        AddressMSB = (Byte)TempLine.Data[1];
                        break;


                    default:
                        break;
                }
                TempLine = new HexLine(hexread.ReadLine());
                if (!TempLine.IsValid())
                {
                    MessageBox.Show("Error in Hex file on line starting at: " + HexEncoding.ToString(TempLine.Address, false, false));
                    IsValid = false;
                }
            }

            int NotFFTo = 0;
            int RoundedTo = 0;
            for (NotFFTo = (pic.ProgMem.Length - 1); NotFFTo >= 1; NotFFTo--)
            {
                if (pic.ProgMem[NotFFTo] != 0xFF) break;
            }
            RoundedTo = NotFFTo + (16 - ((NotFFTo) % 16));

            // Trims the arrays to the sizes read from the boot info table; ProgMem keeps its
            // contents up to the new length.
            Array.Resize(ref pic.ProgMem, pic.BootSegs.GetNamedItem("TotalFlashSize").Value);
            Array.Resize(ref pic.ConfigWords, pic.BootSegs.GetNamedItem("NumberOfConfigBytes").Value);
            Array.Resize(ref pic.EEPROM, pic.BootSegs.GetNamedItem("NumberOfEEPROMBytes").Value);

            // When the table gives an EEPROM start in flash, the EEPROM array is rebuilt from
            // ProgMem, with the emulated start taking precedence over the default one.
            if (pic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Enabled || pic.BootSegs.GetNamedItem("StartDefaultEEPROM").Enabled)
            {
                int StartEEPROM;
                if (pic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Enabled) StartEEPROM = pic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Value;
                else
                {
                    StartEEPROM = pic.BootSegs.GetNamedItem("StartDefaultEEPROM").Value;
                }
                for (int i = 0; i < pic.BootSegs.GetNamedItem("NumberOfEEPROMBytes").Value; i++)
                {
                    if (pic.AddressSizeMultiplier == 2)
                    {
                        int position = 0;
                        // With two-byte addressing, EEPROM bytes are taken in pairs from every
                        // 4-byte group: i = 0, 1, 2, 3 read offsets 0, 1, 4, 5 from StartEEPROM.
                        if (i % 2 == 0)
                        {
                            position = i * 2;
                            pic.EEPROM[i] = pic.ProgMem[position + StartEEPROM];
                        }
                        else
                        {
                            position = ((i - 1) * 2) + 1;
                            pic.EEPROM[i] = pic.ProgMem[position + StartEEPROM];
                        }
                    }
                    else
                    {
                        pic.EEPROM[i] = pic.ProgMem[i + StartEEPROM];
                    }
                }
            }

            hexread.Close();
            return 1;
        }

        /// <summary>
        /// Fills the first NumberOfEEPROMBytes entries with 256, the value the Int16 arrays use for
        /// an empty byte, so writers and display skip or blank them.
        /// </summary>
        public int ClearNVR(VirtualPIC pic)
        {
            if (pic.EEPROM == null)
            {
                pic.EEPROM = new Int16[pic.BootSegs.GetNamedItem("NumberOfEEPROMBytes").Value];
            }
            for (int i = 0; i < pic.BootSegs.GetNamedItem("NumberOfEEPROMBytes").Value; i++)
            {
                pic.EEPROM[i] = 256;
            }
            return 0;
        }
        /// <summary>
        /// Returns 1 after reading the whole file, 0 for an empty file, a missing header or an
        /// address past the EEPROM array. Rows are tab-separated decimal high address, low address
        /// and data.
        /// </summary>
        public int ReadNVRFile(VirtualPIC pic)
        {
            hexread = new StreamReader(FileName);
            // With emulated EEPROM, the EEPROM values taken from flash by ReadHEX are kept and
            // only the listed addresses are overwritten; otherwise every byte starts empty.
            if (!pic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Enabled)
            {
                ClearNVR(pic);
            }
            IsValid = true;
            String Line = hexread.ReadLine();
            // An empty file returns 0 without clearing IsValid.
            if (Line == null)
            {
                hexread.Close();
                return 0;
            }
            // Only the leading "N" of the header is checked, matching the header WriteNVRFile
            // writes.
            if (!Line.StartsWith("N"))
            {
                System.Windows.Forms.MessageBox.Show("Not a valid NVR file");
                IsValid = false;
                hexread.Close();
                return 0;
            }
            while (!hexread.EndOfStream)
            {
                Line = hexread.ReadLine();
                String[] LineTokens = Line.Split('\t');
                // Empty lines and lines with fewer than three fields are skipped.
                if (LineTokens.Length < 3) continue;
                for (int i = 0; i < LineTokens.Length; i++)
                {
                    LineTokens[i] = LineTokens[i].Replace("\t", "");
                }
                int hi, lo, data;
                // A field that does not parse leaves its value 0.
                int.TryParse(LineTokens[0], out hi);
                int.TryParse(LineTokens[1], out lo);
                int.TryParse(LineTokens[2], out data);
                // For example, hi 1 and lo 44 give address 300.
                int address = (hi * 256) + lo;
                if (address >= pic.EEPROM.Length)
                {
                    System.Windows.Forms.MessageBox.Show("Error: Imported NVR file contains more NVR data than the bootinfo table indicates the unit has.");
                    hexread.Close();
                    return 0;
                }
                if (pic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Enabled)
                {
                    // Emulated EEPROM is also written into flash, XORed with 0x19.
                    pic.ProgMem[address + pic.BootSegs.GetNamedItem("StartEmulatedEEPROM").Value] = (byte)(data ^ 0x19);
                }
                // Values above 255 keep only their low byte.
                pic.EEPROM[address] = (byte)data;
            }
            hexread.Close();
            return 1;
        }

        public int WriteNVRFile(VirtualPIC pic)
        {
            return WriteNVRFile(pic, false);
        }
        /// <summary>
        /// Writes a header, then one line per EEPROM index as decimal high byte, low byte and data,
        /// e.g. index 300 becomes "1\t44\t...". With IncludeAllBytes empty entries (256 or more)
        /// are written as 255; without it they are left out.
        /// </summary>
        public int WriteNVRFile(VirtualPIC pic, bool IncludeAllBytes)
        {
            hexwrite = new StreamWriter(FileName);
            hexwrite.WriteLine("NVRAddrHi(dec),NVRAddrLo(dec), NVRData(dec)");
            byte lo, hi, MyData;
            for (int i = 0; i < pic.EEPROM.Length; i++)
            {
                lo = (byte)(i % 256);
                hi = (byte)(i / 256);
                if (IncludeAllBytes)
                {
                    if (pic.EEPROM[i] < 256)
                    {
                        MyData = (byte)(pic.EEPROM[i]);
                    }
                    else MyData = 255;
                    hexwrite.WriteLine(hi.ToString() + "\t" + lo.ToString() + "\t" + MyData);
                }
                else
                {
                    if (pic.EEPROM[i] < 256) hexwrite.WriteLine(hi.ToString() + "\t" + lo.ToString() + "\t" + pic.EEPROM[i]);
                }
            }
            hexwrite.Close();
            return 1;
        }

        /// <summary>
        /// Sections are written in a fixed order, each after a type-04 record whose upper address
        /// matches the branch ReadHEX uses for it: program memory, EEPROM (0x00F0), ID locations
        /// (0x0020), config words (0x0030) and the boot info table (0x0081), then the EOF record.
        /// Any exception is shown in a message box.
        /// </summary>
        public void WriteHEX(VirtualPIC pic, bool SaveBootRegion)
        {
            try
            {
                hexwrite = new StreamWriter(FileName);

                if (pic.ProgMem != null)
                {
                    if (SaveBootRegion)
                    {
                        ChunkWriteArray(ref pic.ProgMem, 0, ref hexwrite, true, true);
                    }
                    else
                    {
                        // Without SaveBootRegion, program memory is written from StartProgMem
                        // onward.
                        ChunkWriteArray(ref pic.ProgMem, pic.BootSegs.GetNamedItem("StartProgMem").Value, ref hexwrite, true, true);
                    }
                }
                if (pic.EEPROM != null)
                {
                    hexwrite.WriteLine(":0200000400F00A");
                    ChunkWriteArray(ref pic.EEPROM, 0, ref hexwrite, false);
                }
                if (pic.IDlocs != null)
                {
                    hexwrite.WriteLine(":020000040020DA");
                    ChunkWriteArray(ref pic.IDlocs, 0, ref hexwrite, true, false);
                }
                if (pic.ConfigWords != null)
                {
                    hexwrite.WriteLine(":020000040030CA");
                    ChunkWriteArray(ref pic.ConfigWords, 0, ref hexwrite, true, false);
                }
                // BootInfoTableNumBytes is set by WriteBootInfoTable; while it is 0 the table
                // section is left out.
                if (pic.BootInfoTableNumBytes != 0)
                {
                    hexwrite.WriteLine(":02000004008179");
                    ChunkWriteArray(ref pic.BootInfoTableBytes, 0, ref hexwrite, true, false);
                }
                hexwrite.WriteLine(":00000001FF");
                hexwrite.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the array from StartOffset in 16-byte data records, the last one shorter if the
        /// length is not a multiple of 16. With writeemptylines false, records whose bytes are all
        /// 0xFF are skipped.
        /// </summary>
        private void ChunkWriteArray(ref byte[] array, int StartOffset, ref StreamWriter outfile, bool writeemptylines, bool HandleELA)
        {
            int Length = 16;
            HexLine outline = null;
            // Starting with a value no chunk index maps to makes the first chunk always emit an
            // extended address record.
            int LastExtLinAddress = 0xFFff;
            if (array == null) return;

            int i = StartOffset;
            for (int j = i; j < array.Length; j += Length)
            {
                if (HandleELA)
                {
                    if ((j / 0x10000) != LastExtLinAddress)
                    {
                        LastExtLinAddress = j / 0x10000;
                        // Two's complement of the record's byte sum (length 2, type 4, two address
                        // bytes), e.g. upper address 0x0001 sums to 7 and gives checksum 0xF9.
                        int checksum = (~(((LastExtLinAddress & 0xFF) + ((LastExtLinAddress >> 8) & 0xFF) + 2 + 4) & 0xFF) + 1) & 0xFF;
                        outfile.WriteLine(":02000004" + myUtils.FXD(myUtils.Dec2Hex(LastExtLinAddress), 4) + myUtils.FXD(myUtils.Dec2Hex(checksum), 2));
                    }
                }
                if ((array.Length - j) < Length)
                    Length = array.Length - j;
                outline = new HexLine(ref array, j, Length);
                if (writeemptylines || !outline.IsEmpty())
                {
                    outfile.WriteLine(outline.ToString());
                }
            }
        }

        /// <summary>
        /// Writes the array in 16-entry chunks, splitting each chunk at empty entries (0x100 or
        /// more) so only runs of real bytes become records; the record address is the low 16 bits
        /// of the run's start index.
        /// </summary>
        private void ChunkWriteArray(ref Int16[] array, int StartOffset, ref StreamWriter outfile, bool writeemptylines)
        {
            int Length = 16;
            HexLine outline = null;
            if (array == null) return;
            int limit;

            int i = StartOffset;
            for (int j = i; j < array.Length; j += Length)
            {
                if ((array.Length - j) < Length)
                Length = array.Length - j;
                limit = 0;

                for (int target = 0; target < Length; target++)
                {
                    if (array[j+target] >= 0x100)
                    {
                        // For example, a chunk A, B, 256, C writes a 2-byte record at j, skips the
                        // blank and leaves C for the record after the loop, at j + 3.
                        if ((target - limit) > 0)
                        {
                            outline = new HexLine(ref array, j + limit, target - limit);
                            outfile.WriteLine(outline.ToString());
                            limit = target + 1;
                        }
                        else
                        {
                            limit = target + 1;
                        }
                    }
                }

                // Only this trailing run is subject to writeemptylines; runs ended by a blank are
                // always written.
                if (Length - limit > 0)
                {
                    outline = new HexLine(ref array, j + limit, Length - limit);
                    if (writeemptylines || !outline.IsEmpty())
                    {
                        outfile.WriteLine(outline.ToString());
                    }
                }
            }
        }
    }
}

/*
 * Models a device's memory image: program flash, EEPROM, ID locations and config words, plus a
 * boot info table whose parsed items, kept in BootSegs, give the memory sizes and region starts.
 * ClearPIC resets every array to its blank state. ReadBootInfoTable turns the raw table bytes into
 * BootSegs values and fixes AddressSizeMultiplier and the segment layout. WriteBootInfoTable
 * rebuilds the bytes from BootSegs using that same layout, so it depends on ReadBootInfoTable
 * having run. ToString renders the memories as a hex dump, with program memory addresses divided
 * by AddressSizeMultiplier.
 */
using System;

namespace BootLoader
{
    public class VirtualPIC
    {
        public enum ChipType { PIC18F4455, PIC18F4550, PIC18F2553, PIC18Lf2553 }
        

        public Byte[] ProgMem;
        /// <summary>
        /// Int16 so that 256 can mark a byte with no data, separate from 0xFF.
        /// </summary>
        public Int16[] EEPROM;
        public Byte[] IDlocs;
        public Byte[] ConfigWords;
        public Byte[] DevID;
        public ChipType Chip;
        public bool WriteProgMem, WriteEEPROM, WriteIDLocs, WriteConfigWords;
        public byte[] BootInfoTableBytes;
        /// <summary>
        /// Count of table bytes built by WriteBootInfoTable; 0 until then.
        /// </summary>
        public int BootInfoTableNumBytes = 0;
        /// <summary>
        /// 2 when the table begins with 0xFE. Values flagged AffectedByAddressSize are kept in
        /// BootSegs multiplied by it and written divided by it.
        /// </summary>
        public int AddressSizeMultiplier = 1;
        /// <summary>
        /// Byte size of one boot info table entry, 6 or 12, set by ReadBootInfoTable and used when
        /// writing.
        /// </summary>
        int SegmentLength = 6;

        public BootSegments BootSegs = new BootSegments();

        public VirtualPIC(ChipType chip)
        {
            Chip = chip;
            ClearPIC();
        }
        /// <summary>
        /// Reallocates every array at full size: 128 KB of flash and a 1024-byte table filled with
        /// 0xFF, EEPROM filled with 256, IDs and config zeroed. Any earlier trimming is undone.
        /// </summary>
        public void ClearPIC()
        {
            ProgMem = new Byte[131072];
            ConfigWords = new Byte[0x100];
            EEPROM = new Int16[1024];
            IDlocs = new Byte[8];
            BootInfoTableBytes = new Byte[1024];
            for (int i = 0; i < ProgMem.Length; i++) ProgMem[i] = 0xFF;
            for (int i = 0; i < ConfigWords.Length; i++) ConfigWords[i] = 0x00;
            for (int i = 0; i < EEPROM.Length; i++) EEPROM[i] = 256;
            for (int i = 0; i < IDlocs.Length; i++) IDlocs[i] = 0x00;
            for (int i = 0; i < BootInfoTableBytes.Length; i++) BootInfoTableBytes[i] = 0xFF;
        }

        public void ClearEEPROM()
        {
            for (int i = 0; i < EEPROM.Length; i++) EEPROM[i] = 256;
        }

        public void ReadBootInfoTable()
        {
            // A first byte of 0xFE selects the 12-byte layout with two-byte addressing.
            if (BootInfoTableBytes[0] == 0xFE)
            {
                SegmentLength = 12;
                AddressSizeMultiplier = 2;
            }
            else
            {
                AddressSizeMultiplier = 1;
                SegmentLength = 6;
            }
            int ret;
            // Parsing stops at the first entry whose ID byte is 0xFF.
            for (int bytepos = 0; bytepos < BootInfoTableBytes.Length - SegmentLength; bytepos += SegmentLength)
            {
                if (BootInfoTableBytes[bytepos] == 0xFF) return;
                if (SegmentLength == 6)
                {
                    // Six-byte entries hold the ID, a pad byte, then a big-endian value, e.g. 00
                    // 01 00 00 gives 0x10000.
                    ret = (BootInfoTableBytes[bytepos + 2] * 0x1000000) + (BootInfoTableBytes[bytepos + 3] * 0x10000) + (BootInfoTableBytes[bytepos + 4] * 0x100) + (BootInfoTableBytes[bytepos + 5]);
                }
                else
                {
                    // Twelve-byte entries spread the value over bytes 4, 5, 8 and 9; bytes 6 and 7
                    // are skipped.
                    ret = (BootInfoTableBytes[bytepos + 4] * 0x1000000) + (BootInfoTableBytes[bytepos + 5] * 0x10000) + (BootInfoTableBytes[bytepos + 8] * 0x100) + (BootInfoTableBytes[bytepos + 9]);
                }
                // IDs with no matching item are ignored.
                BootSegments.BootInfoItem foundseg = BootSegs.GetItemByID(BootInfoTableBytes[bytepos]);

                if (foundseg != null)
                {
                    if (foundseg.AffectedByAddressSize)
                    {
                        foundseg.Value = ret * AddressSizeMultiplier;
                    }
                    else
                    {
                        foundseg.Value = ret;
                    }
                    foundseg.Enabled = true;
                    BootSegs.SetItemByID(foundseg.ItemID, foundseg);
                }

            }
        }
        /// <summary>
        /// Starts from 0xFF and writes the 0xFE marker first in the 12-byte layout, then each
        /// enabled item, then an 0xFF END entry. The result is trimmed to the bytes used.
        /// </summary>
        public void WriteBootInfoTable()
        {
            byte[] tmpbytearray = new byte[1024];
            int NumBytes = 0;
            for (int i = 0; i < tmpbytearray.Length; i++) tmpbytearray[i] = 0xFF;
            
            if (SegmentLength == 12)
            {
                WriteBootInfoSeg(tmpbytearray, ref NumBytes, new BootSegments.BootInfoItem(0xFE, true, "BEGIN", "0", true, false));
            }

            for (int i = 0; i < BootSegs.BootInfoItems.Length; i++)
            {
                BootSegments.BootInfoItem tmpitem = BootSegs.BootInfoItems[i];
                
                if (tmpitem.AffectedByAddressSize)
                {
                    // Values are divided before writing and multiplied back after, so BootSegs
                    // keeps its byte-address value; e.g. 0x4000 with multiplier 2 is written as
                    // 0x2000.
                    tmpitem.Value = tmpitem.Value / AddressSizeMultiplier;
                }
                else
                    tmpitem.Value = tmpitem.Value;

                WriteBootInfoSeg(tmpbytearray, ref NumBytes, tmpitem);
                
                if (tmpitem.AffectedByAddressSize)
                {
                    tmpitem.Value = tmpitem.Value * AddressSizeMultiplier;
                }
                else
                    tmpitem.Value = tmpitem.Value;
            }

            WriteBootInfoSeg(tmpbytearray, ref NumBytes, new BootSegments.BootInfoItem(0xFF, true, "END", "0", true, false));

            BootInfoTableNumBytes = NumBytes;
            Array.Resize(ref tmpbytearray, BootInfoTableNumBytes);
            BootInfoTableBytes = tmpbytearray;
        }
        /// <summary>
        /// Disabled items write nothing and leave NumBytes unchanged.
        /// </summary>
        private void WriteBootInfoSeg(byte[] Array, ref int NumBytes, BootSegments.BootInfoItem segment)
        {
            if (segment.Enabled)
            {
                if (SegmentLength == 6)
                {
                    Array[NumBytes] = (byte)segment.ItemID;
                    Array[NumBytes + 1] = 0x00;
                    Array[NumBytes + 2] = (byte)((segment.Value & 0xff000000) >> 24);
                    Array[NumBytes + 3] = (byte)((segment.Value & 0x00ff0000) >> 16);
                    Array[NumBytes + 4] = (byte)((segment.Value & 0x0000ff00) >> 8);
                    Array[NumBytes + 5] = (byte)(segment.Value & 0x000000ff);
                    NumBytes += 6;
                }
                else if (SegmentLength == 12)
                {
                    // This layout mirrors what ReadBootInfoTable reads: value 0x00012345 becomes
                    // ID, 0, 0, 0, 00, 01, 0, 0, 23, 45, 0, 0.
                    Array[NumBytes + 0] = (byte)segment.ItemID;
                    Array[NumBytes + 1] = 0x00;
                    Array[NumBytes + 2] = 0x00;
                    Array[NumBytes + 3] = 0x00;
                    Array[NumBytes + 4] = (byte)((segment.Value & 0xFF000000) >> 24);
                    Array[NumBytes + 5] = (byte)((segment.Value & 0x00FF0000) >> 16);
                    Array[NumBytes + 6] = 0x00;
                    Array[NumBytes + 7] = 0x00;
                    Array[NumBytes + 8] = (byte)((segment.Value & 0x0000FF00) >> 8);
                    Array[NumBytes + 9] = (byte)(segment.Value & 0x000000FF);
                    Array[NumBytes + 10] = 0x00;
                    Array[NumBytes + 11] = 0x00;
                    NumBytes += 12;
                }
            }
        }

        /// <summary>
        /// Formats 16 bytes per row, each labelled with its index divided by
        /// myAddressSizeMultiplier as 5 hex digits; a final short row is padded with 0xFF.
        /// </summary>
        private string ChunkDisplayArray(ref byte[] array, int offset, int myAddressSizeMultiplier)
        {
            bool Empty = true;
            string output = "";
            byte[] Bytes = new byte[16];

            for (int j = offset; j < array.Length; j += 16)
            {
                Empty = false;
                for (int b = 0; b < 16; b++)
                {
                    if (j + b < array.Length)
                    {
                        Bytes[b] = array[j + b];
                        if (array[j + b] != 0xff) Empty = false;
                    }
                    else Bytes[b] = 0xff;
                }
                if (Empty == false)
                {
                    int currentaddress = j / myAddressSizeMultiplier;
                    output = output + "[" + myUtils.FXD(myUtils.Dec2Hex(currentaddress), 5) + "]";
                    output = output + HexEncoding.ToString(Bytes, true, true) + System.Environment.NewLine;
                }
            }
            return output;
        }

        /// <summary>
        /// Same row layout for Int16 data; padding uses 256, which shows as "--".
        /// </summary>
        private string ChunkDisplayArray(ref Int16[] array, int offset, int myAddressSizeMultiplier)
        {
            bool Empty = true;
            string output = "";
            Int16[] Bytes = new Int16[16];

            for (int j = offset; j < array.Length; j += 16)
            {
                Empty = false;
                for (int b = 0; b < 16; b++)
                {
                    if (j + b < array.Length)
                    {
                        Bytes[b] = array[j + b];
                        if ((array[j + b] != 0xff) && (array[j + b] != 256)) Empty = false;
                    }
                    else Bytes[b] = 256;
                }
                if (Empty == false)
                {
                    int currentaddress = j / myAddressSizeMultiplier;
                    output = output + "[" + myUtils.FXD(myUtils.Dec2Hex(currentaddress), 5) + "]";
                    output = output + HexEncoding.ToString(Bytes, true, true) + System.Environment.NewLine;
                }
            }
            return output;
        }

        public override string ToString()
        {
            string output = "";

            // With two-byte addressing a 16-byte row spans 8 addresses, so the header shows 8
            // columns.
            if (AddressSizeMultiplier == 2)
            {
                output = output + "       00    01    02    03    04    05    06    07   " + System.Environment.NewLine + System.Environment.NewLine;
            }
            else
            {
                output = output + "      00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F" + System.Environment.NewLine + System.Environment.NewLine;
            }
            output = output + "Program Memory: " + System.Environment.NewLine + System.Environment.NewLine;

            if (ProgMem != null)
            {
                output += ChunkDisplayArray(ref ProgMem, BootSegs.GetNamedItem("StartProgMem").Value, AddressSizeMultiplier);
            }
            if (BootSegs.GetNamedItem("StartEmulatedEEPROM").Enabled)
            {
                // The emulated EEPROM start is shown undivided while the default start is divided
                // by AddressSizeMultiplier.
                output = output + System.Environment.NewLine + "Emulated EEPROM: 0x" + myUtils.Dec2Hex(BootSegs.GetNamedItem("StartEmulatedEEPROM").Value) 
                    + " - 0x" + (myUtils.Dec2Hex(BootSegs.GetNamedItem("StartEmulatedEEPROM").Value + BootSegs.GetNamedItem("NumberOfEEPROMBytes").Value - 1))
                    + System.Environment.NewLine + System.Environment.NewLine;
            }
            else if (BootSegs.GetNamedItem("StartDefaultEEPROM").Enabled)
            {
                output = output + System.Environment.NewLine + "Default EEPROM: 0x" + (myUtils.Dec2Hex(BootSegs.GetNamedItem("StartDefaultEEPROM").Value / AddressSizeMultiplier)) 
                    + " - 0x" + (myUtils.Dec2Hex((BootSegs.GetNamedItem("StartDefaultEEPROM").Value / AddressSizeMultiplier) + BootSegs.GetNamedItem("NumberOfEEPROMBytes").Value - 1))
                    + System.Environment.NewLine + System.Environment.NewLine;
            }
            else
            {
                output = output + System.Environment.NewLine + "EEPROM: " + System.Environment.NewLine + System.Environment.NewLine;
            }

            if (EEPROM != null)
            {
                output += ChunkDisplayArray(ref EEPROM, 0, 1);
            }

            output = output + System.Environment.NewLine + "ID Locations:" + System.Environment.NewLine + System.Environment.NewLine;

            if (IDlocs != null)
            {
                output = output + HexEncoding.ToString(IDlocs, true, true) + System.Environment.NewLine;
            }

            output = output + System.Environment.NewLine + "Config Words:" + System.Environment.NewLine + System.Environment.NewLine;
            if (ConfigWords != null)
            {
                output += HexEncoding.ToString(ConfigWords, true, true);
            }
            return output;
        }

    }
}

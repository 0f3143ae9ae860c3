/*
 * Holds one Intel-style hex record: its length, 16-bit address, type, data bytes and checksum. It
 * is built either by parsing a text line or from a span of a memory array as a type-00 data
 * record. Data is Int16 so that 256 can mark an empty byte in records built from Int16 arrays.
 * IsValid checks the checksum, ToString renders the record as text and IsEmpty tells whether every
 * data byte is blank.
 */
using System;
using System.Text;
using System.Windows.Forms;


namespace BootLoader
{
    class HexLine
    {
        public Byte Length, Type, Checksum;
        public Byte[] Address = new Byte[2];
        int Discarded;
        Int16[] ByteLine;
        public Int16[] Data;
        public bool DataCanBeNull;

        public HexLine(ref Byte[] MemArray, int StartIndex, int DataLen)
        {
            Length = Convert.ToByte(DataLen);
            Type = 0x00;
            Data = new Int16[DataLen];
            // Only the low 16 bits of the index go into the address; the extended address is
            // written separately.
            Address[0] = (Byte)(((StartIndex / 256) % 256));
            Address[1] = (Byte)((StartIndex) % 256);
            Checksum = (Byte)(DataLen + Address[0] + Address[1]);
            for (int i = 0; i < DataLen; i++)
            {
                Data[i] = (MemArray[i + StartIndex]);
                Checksum = (Byte)(Checksum + Data[i]);
            }
            // Two's complement of the byte sum, so length, address, data and checksum add to 0
            // modulo 256.
            Checksum = (Byte)(256 - Checksum);
            DataCanBeNull = false;
        }
        public HexLine(ref Int16[] MemArray, int StartIndex, int DataLen)
        {
            Length = Convert.ToByte(DataLen);
            Type = 0x00;
            Data = new Int16[DataLen];
            Address[0] = (Byte)(((StartIndex / 256) % 256));
            Address[1] = (Byte)((StartIndex) % 256);
            Checksum = (Byte)(DataLen + Address[0] + Address[1]);
            for (int i = 0; i < DataLen; i++)
            {
                Data[i] = (MemArray[i + StartIndex]);
                Checksum = (Byte)(Checksum + Data[i]);
            }
            Checksum = (Byte)(256 - Checksum);
            DataCanBeNull = true;
        }

        /// <summary>
        /// The first character is dropped and non-hex characters are ignored. With fewer than 4
        /// bytes, or fewer than Length + 5, Data stays null and IsValid returns false.
        /// </summary>
        public HexLine(string line)
        {
            ByteLine = HexEncoding.GetBytes(line.Substring(1, line.Length - 1), out Discarded);
            if (ByteLine.Length < 4) return;
            Length = (Byte)ByteLine[0];
            if (ByteLine.Length < Length + 5) return;
            Address[0] = (Byte)ByteLine[1];
            Address[1] = (Byte)ByteLine[2];
            Type = (Byte)ByteLine[3];
            Data = new Int16[Length];
            for (int i = 0; i < Length; i++)
            {
                Data[i] = ByteLine[4 + i];
            }
            Checksum = (Byte)ByteLine[ByteLine.Length - 1];
        }

        public override string ToString()
        {
            // The type is always written as "00"; in Data, entries of 256 or more are left out of
            // the text.
            return ":" + HexEncoding.ToString(new byte[] { Convert.ToByte(Data.Length) }, false, false) + HexEncoding.ToString(Address, false, false) + "00" + HexEncoding.ToString(Data, false, false) + HexEncoding.ToString(new byte[] { Checksum }, false, false);
        }
        public bool IsValid()
        {
            if (Data == null) return false;
            try
            {
                int ChkSum = 0;

                ChkSum = Length + Address[0] + Address[1] + Type;
                for (int i = 0; i < Length; i++) ChkSum += Data[i];

                // For example ":00000001FF" sums to 1, giving 255 (0xFF); a sum of 0 modulo 256
                // gives 256, which casts to 0.
                ChkSum = 256 - (ChkSum % 256);
                
                if ((byte)ChkSum != Checksum) MessageBox.Show("Line: " + HexEncoding.ToString(Address, false, false) + " Checksum read: " + HexEncoding.ToString(new byte[] { Checksum }, false, false) + " Checksum calculated: " + HexEncoding.ToString(new byte[] { Convert.ToByte(ChkSum) }, false, false));
                return ((byte)ChkSum) == Checksum;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.Write(ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Empty means every byte is 256 for records built from Int16 arrays, or 0xFF otherwise,
        /// including parsed lines.
        /// </summary>
        public bool IsEmpty()
        {
            for (int i = 0; i < Data.Length; i++)
            {
                if (DataCanBeNull)
                {
                    if(Data[i] != 256) return false;
                }
                else
                {
                    if(Data[i] != 255) return false;
                }
            }
            return true;
        }


    }
}

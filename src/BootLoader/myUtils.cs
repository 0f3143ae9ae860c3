using System;
using System.Text;

namespace BootLoader
{
    /// <summary>
    /// Number and hex text conversions shared by the whole program. Hex text is upper case and
    /// always whole bytes ("1A", "0400").
    /// </summary>
    public static class myUtils
    {
        /// <summary>
        /// "0x5FFF" is read as hex, anything else as decimal ("64", "-1", "0019200"). Text that is
        /// neither gives 0 and false.
        /// </summary>
        public static int StringToInt(string text, out bool IsValid)
        {
            int result = 0;
            text = (text ?? "").Trim();
            IsValid = false;
            try
            {
                if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    result = Convert.ToInt32(text.Substring(2), 16);
                    IsValid = true;
                }
                else
                    IsValid = int.TryParse(text, out result);
            }
            catch (Exception)
            {
                result = 0;
            }
            return result;
        }

        public static string Dec2Hex(int value)
        {
            string hex = value.ToString("X");
            return (hex.Length % 2 == 0) ? hex : "0" + hex;
        }

        public static int Hex2Dec(string hex)
        {
            return Convert.ToInt32(hex, 16);
        }

        /// <summary>
        /// Fixed width: the last Width characters of Text, zero-padded on the left.
        /// </summary>
        public static string FXD(string Text, int Width)
        {
            Text = Text.PadLeft(Width, '0');
            return Text.Substring(Text.Length - Width);
        }

        public static byte HexToByte(string hex)
        {
            return Convert.ToByte(hex, 16);
        }

        /// <summary>
        /// Null when the text is not whole hex bytes.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex)
        {
            if (hex == null || hex.Length % 2 != 0 || !HexEncoding.InHexFormat(hex))
                return null;
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = HexToByte(hex.Substring(i * 2, 2));
            return bytes;
        }

        public static string ByteArrayToHexString(byte[] bytes)
        {
            return ByteArrayToHexString(bytes, null, null);
        }

        /// <summary>
        /// The first Length bytes (all when null) with Separator between them.
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes, int? Length, string Separator)
        {
            string[] parts = new string[Length ?? bytes.Length];
            for (int i = 0; i < parts.Length; i++)
                parts[i] = bytes[i].ToString("X2");
            return string.Join(Separator ?? "", parts);
        }

        /// <summary>
        /// Reverses the byte order of a report value, padded to the four bytes a report carries:
        /// "0010" gives "10000000".
        /// </summary>
        public static string ReverseHexStringOrder(string hex)
        {
            hex = hex.PadLeft(8, '0');
            string reversed = "";
            for (int i = hex.Length - 2; i >= 0; i -= 2)
                reversed += hex.Substring(i, 2);
            return reversed;
        }

        /// <summary>
        /// Low byte first.
        /// </summary>
        public static byte[] IntToByteArray(int value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
        }

        public static byte[] StringToByteArray(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        public static string ByteArrayToString(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }

        public static string HexStringToASCIIString(string hex)
        {
            byte[] bytes = HexStringToByteArray(hex);
            return bytes == null ? "" : ByteArrayToString(bytes);
        }

        public static string ASCIIStringToHexString(string text)
        {
            return ByteArrayToHexString(StringToByteArray(text));
        }

        public static bool chkbit(int value, int bit)
        {
            return ((value >> bit) & 1) == 1;
        }

        public static string InputBox(string prompt, string title, string defaultValue)
        {
            return MainForm.mfref.tsInputBox(prompt, title, defaultValue);
        }
    }
}

using System;
using System.Windows.Forms;

namespace BootLoader
{
    public class HexEncoding
    {
        /// <summary>
        /// Gets the number of bytes that will be returned by GetBytes(hexString).
        /// </summary>
        public static int GetByteCount(string hexString)
        {
            int numHexChars = 0;
            char c;
            // remove all none A-F, 0-9, characters
            for (int i = 0; i < hexString.Length; i++)
            {
                 c = hexString[i];
                if (IsHexDigit(c))
                    numHexChars++;
            }
            // if odd number of characters, discard last character
            if (numHexChars%2 != 0)
            {
                numHexChars--;
            }
            return numHexChars / 2;
        }

        /// <summary>
        /// Creates a byte array from the hexadecimal string. Each two characters are combined
        /// to create one byte. First two hexadecimal characters become first byte in returned array.
        /// Non-hexadecimal characters are ignored. 
        /// </summary>
        /// <param name="hexString">string to convert to byte array</param>
        /// <param name="discarded">number of characters in string ignored</param>
        /// <returns>byte array, in the same left-to-right order as the hexString</returns>
        public static Int16[] GetBytes(string hexString, out int discarded)
        {
            discarded = 0;
            string newString = "";
            char c;
            // remove all none A-F, 0-9, characters
            for (int i = 0; i < hexString.Length; i++)
            {
                c = hexString[i];
                if (IsHexDigit(c))
                    newString += c;
                else
                    discarded++;
            }
            // if odd number of characters, discard last character


            if (newString.Length % 2 != 0)
            {
                // An odd final digit is dropped and counted as discarded.
                discarded++;
                newString = newString.Substring(0, newString.Length - 1);
            }

            int byteLength = Convert.ToInt32(newString.Length / 2);
            Int16[] bytes = new Int16[byteLength];
            string hex = null;
            int newIndex = 0;

            for (int i = 0; i < bytes.Length; i++)
            {
                hex = new String(new Char[] { newString[newIndex], newString[newIndex + 1] });
                bytes[i] = myUtils.HexToByte(hex);
                newIndex = newIndex + 2;
            }
            return bytes;
        }

        /// <summary>
        /// Creates a string representation of the Byte[] byte, where every two hex digits are separated.
        /// </summary>
        /// <param name="bytes">Byte to display in hex</param>
        /// <param name="spaceseparators">True = space after each byte, False = no separation</param>
        public static string ToString(byte[] bytes, bool spaceseparators, bool showblanks)
        {
            string hexString = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                hexString += bytes[i].ToString("X2");
                if (spaceseparators) hexString += " ";
            }
            return hexString;
        }

        /// <summary>
        /// Creates a string representation of the Byte[] byte, where every two hex digits are separated.
        /// </summary>
        /// <param name="bytes">Byte[] to display in hex</param>
        /// <param name="spaceseparators">True = space after each byte, False = no separation</param>
        public static string ToString(Int16[] bytes, bool spaceseparators, bool showblanks)
        {
            string hexString = "";
            for (int i = 0; i < bytes.Length; i++)
            {
                // Values of 256 and above print as "--" when showblanks is set and as nothing
                // otherwise, which keeps columns aligned only with blanks shown.
                if (bytes[i] < 256)
                {
                    hexString += bytes[i].ToString("X2");
                }
                else
                {
                    if (showblanks) hexString += "--";
                }
                if (spaceseparators) hexString += " ";
            }
            return hexString;
        }


        /// <summary>
        /// An empty string counts as hex format.
        /// </summary>
        public static bool InHexFormat(string hexString)
        {
            bool hexFormat = true;
            char digit;

            foreach (char hexChar in hexString)
            {
                digit = hexChar;
                if (!IsHexDigit(digit))
                {
                    hexFormat = false;
                    break;
                }
            }
            return hexFormat;
        }
        /// <summary>
        /// Returns true is c is a hexadecimal digit (A-F, a-f, 0-9)
        /// </summary>
        /// <param name="c">Character to test</param>
        /// <returns>true if hex digit, false if not</returns>
        public static bool IsHexDigit(Char c)
        {
            int numValue = 0;
            int Ascii_A = Convert.ToInt32('A');
            int Ascii_0 = Convert.ToInt32('0');
            // Upper-casing lets a-f pass the same range check as A-F.
            c = Char.ToUpper(c);
            numValue = Convert.ToInt32(c);

            if (numValue >= Ascii_A && numValue < (Ascii_A + 6))
                return true;
            if (numValue >= Ascii_0 && numValue < (Ascii_0 + 10))
                return true;
            return false;
        }


    }
}

/*
 * Reads and writes key values in one INI file through the Windows profile API, with string and
 * integer overloads that all use the file named by path.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Termie
{
    public class IniFile
    {
        /// <summary>
        /// Used by every call. Windows looks up a name without a directory in its own Windows
        /// directory.
        /// </summary>
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,
            string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,
                 string key, string def, StringBuilder retVal,
            int size, string filePath);

        /// <summary>
        /// INIFile Constructor.
        /// </summary>
        /// <param name="INIPath"></param>
        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WriteValue(Section, Key, Value);
        }

        /// <summary>
        /// A missing key returns the empty string.
        /// </summary>
        public string IniReadValue(string Section, string Key)
        {
            return ReadValue(Section, Key, "");
        }

        public void WriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, path);
        }

        public string ReadValue(string Section, string Key, string Default)
        {
            // The value is limited to 255 characters; Windows truncates longer values to fit the
            // buffer.
            StringBuilder temp = new StringBuilder(255);
            int i = GetPrivateProfileString(Section, Key, Default, temp,
                                            255, path);
            return temp.ToString();
        }

        public void WriteValue(string Section, string Key, int Value)
        {
            WritePrivateProfileString(Section, Key, Value.ToString(), path);
        }

        public int ReadValue(string Section, string Key, int Default)
        {
            StringBuilder temp = new StringBuilder(255);
            int i = GetPrivateProfileString(Section, Key,
                                            Default.ToString(), temp,
                                            255, path);

            // The default is returned as text when the key is missing. int.Parse throws
            // FormatException if the stored value is not an integer.
            int Output = int.Parse(temp.ToString());
            return Output;
        }
    }
}

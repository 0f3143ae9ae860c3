using System.IO.Ports;
using System.Windows.Forms;

namespace Termie
{
    /// <summary>
    /// Serial port and login settings of the terminal, from termie.ini beside the executable; a
    /// missing file or key keeps the defaults below.
    /// </summary>
    public static class TermSettings
    {
        public class PortSettings
        {
            public string PortName = "COM1";
            public int BaudRate = Ini.ReadValue("Port", "BaudRate", 57600);
            public int DataBits = Ini.ReadValue("Port", "DataBits", 8);
            public Parity Parity = Parity.None;
            public StopBits StopBits = StopBits.One;
        }

        public static IniFile Ini = new IniFile(Application.StartupPath + "\\termie.ini");
        public static PortSettings Port = new PortSettings();
        public static string LoginName = Ini.ReadValue("Login", "User", "admin");
        public static string LoginPassword = Ini.ReadValue("Login", "Password", "admin");
    }
}

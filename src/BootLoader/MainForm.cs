/*
 * Runs a Windows Forms tool that reads its settings from an INI file and keeps polling for a
 * target device, either in bootloader mode through booti or in normal user mode through useri,
 * over USB HID or a COM port. A 300 ms timer starts the DeviceConnWorker job (ConnectDevices).
 * That job checks whether a known device was lost, searches for a new one, and posts UpdateUI or
 * DeviceHasChanged back to the UI thread. Loaded hex or NVR data lives in the shared vpic image,
 * and its BootSegs entries choose baud rates, packet style, transport radios and visible buttons.
 * Read, erase and write run on short-lived BackgroundWorkers whose completion handlers restore the
 * buttons. Several ts-prefixed methods marshal UI work through UIBlockingInvoke so a script
 * running off the UI thread can call them. Those that talk to the device directly first stop
 * polling with tsStopDeviceConnectionThread and restart it afterwards; probes and interface swaps
 * hold the lock on mySerialPort.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using CommandLine.Utility;
using System.Diagnostics;
using System.ServiceProcess;
using System.CodeDom.Compiler;
using Scripting;
using Termie;

namespace BootLoader
{
    /// <summary>
    /// The tool's main form. The static mfref points at the instance so the HID and RS232 interface
    /// classes and the script can call back into it.
    /// </summary>
    public class MainForm : Form
    {
        public class Constants
        {
            public const string lblHexFileText = "Loaded hex file: ";
        }

        /// <summary>
        /// Collects every message passed to ProgramExitWithLog, each prefixed by its error code.
        /// </summary>
        public string ProgramExitMessage = "";
        /// <summary>
        /// Allows both rs232 and USB interface selection radio buttons to be visible.
        /// </summary>
        public bool ForceAllowUSBAndRS232 = false;

        /// <summary>
        /// Forces usb/rs232 selection buttons to be hidden.
        /// </summary>
        public bool DisallowUSBAndRS232 = false;

        /// <summary>
        /// Set by the useinternalscript command-line switch. LoadScript then creates a ScriptEngine
        /// directly instead of compiling the SCPFile text, and btnAutoWrite_Click skips its
        /// recompile-on-change check.
        /// </summary>
        public bool UseInternalScript = false;

        /// <summary>
        /// Runs the single click upgrade without user interaction.  Indicates completion through exit code.
        /// 0=no error, >0 = error occurred and program didn't terminate correctly.
        /// </summary>
        public bool CommandLineExecution = false;
        /// <summary>
        /// UpdateUI sets this and ValidSkuNumber to true whenever a user-mode device is seen and to
        /// false when nothing is found. Enter Bootload is enabled only while both are true.
        /// </summary>
        public bool ValidPartNumber = false;
        public bool ValidSkuNumber = false;
        public bool UsingXmlFile = false;
        /// <summary>
        /// When true and a script is loaded, UpdateUI hands its whole job to Script.eventUpdateUI
        /// and changes no label or button itself.
        /// </summary>
        public bool UsingScriptUpdateUI = false;
        internal int Offset
        {
            get { return mOffset; }
            set { mOffset = value; }
        }
        private int mOffset = (2 * 1024);
        /// <summary>
        /// Taken from the NumberOfHexFiles INI key and used to size HexFiles. Only the first 16
        /// slots are ever filled from HexFile through HexFile16.
        /// </summary>
        public int NumHexFiles = 1;
        /// <summary>
        /// True when the SuppressCompletionDialog INI value contains true, in any letter case.
        /// </summary>
        public bool SuppressCompletionDialog = false;
        /// <summary>
        /// Set by btnWrite_Click in production-test mode. bw_Write shows a pass or fail StatusForm
        /// for that write and then clears the flag, so it covers a single write.
        /// </summary>
        public bool ShowStatusAfterWrite = false;
        /// <summary>
        /// Script file name, relative to the startup folder. Empty means no script, and the value
        /// internal makes MainForm_Load close the application.
        /// </summary>
        public string SCPFile = null;
        public string ScriptFilePath;
        /// <summary>
        /// UTC last-write time of the script file as of its last compile. btnAutoWrite_Click
        /// compares it with the file's current time and recompiles if they differ.
        /// </summary>
        public DateTime ScriptLastWrite;
        public string AutoLoadHexFile;
        public string HexFilePath;
        /// <summary>
        /// Full path used by tsinit_hexfile. MainForm_Load sets it from HexFilePath and the HexFile
        /// key before calling that method.
        /// </summary>
        public string filenamewithpath;
        public bool UseSCPFile = false;
        /// <summary>
        /// Settings store opened in the constructor. MainForm_Load reads its SUITESETTINGS section,
        /// and txtComPort_TextChanged writes COMPORT back to it.
        /// </summary>
        public IniFile ini;
        /// <summary>
        /// When true, the single-click script's exceptions are not caught in btnAutoWrite_Click,
        /// the window grows to show lstDebug, and a failed compile opens the script editor.
        /// </summary>
        public bool DebugMode = false;
        /// <summary>
        /// Kept as the raw INI string. Each check lower-cases it and looks for the text true.
        /// </summary>
        public string UseOneClickUpgrade;
        /// <summary>
        /// When true, tsWriteNVRInVPIC sends each run of four set EEPROM cells as one page write
        /// instead of four single-byte writes.
        /// </summary>
        public bool UseNVRPageWrite = false;

        /// <summary>
        /// Values count up from 0 in declaration order, so areWeConnectedenum equals 8.
        /// </summary>
        internal enum COMMANDenum 
        {
            echoenum = 0,
            setLEDenum,
            getLEDenum,
            doResetenum,
            bootFlagSetenum,
            bootFlagClearenum,
            bootFlagReadenum,
            readVersionenum,
            areWeConnectedenum   
        }

        /// <summary>
        /// Matches AccessForm's parameters so AccessFormMarshal can post calls to it with
        /// BeginInvoke.
        /// </summary>
        internal delegate void AccessFormMarshalDelegate(string action, string formText, Color textColor);

        /// <summary>
        /// Shared by all instances; bw_WriteCompleted sets it after storing a write's result text.
        /// </summary>
        private static ManualResetEvent WriteCompleteEvent = new ManualResetEvent(false);

        /// <summary>
        /// Slave index last sent by tsConnectToSlave. UpdateUI appends it to the NVR label while
        /// DeviceIsPassthroughSlave is true.
        /// </summary>
        public string PassthroughSlaveNumber = "";
        public CommandLine.Utility.Arguments CmdLineParams;

        /// <summary>
        /// In milliseconds, 10000 by default. A non-empty DeviceConnectionTimeout INI key replaces
        /// it through int.Parse, which throws during load on non-numeric text.
        /// </summary>
        public int DeviceConnectionTimeout = 10000;

        /// <summary>
        /// Path of the last hex or NVR file opened. While it is null, Write, Read and Enter
        /// Bootload are not enabled by UpdateUI or ReEnableActionButtons, and btnRead_Click refuses
        /// to read.
        /// </summary>
        public string LastFileName;
        /// <summary>
        /// These four timeouts go to the RS232 interfaces built in DeviceHasChanged. The SNMP pair
        /// is used when the passthrough box is ticked and the Rs232 pair otherwise, and each can be
        /// replaced by the INI key of the same name.
        /// </summary>
        private int SNMPCommTimeoutBootMode = 400;
        private int SNMPCommTimeoutUserMode = 400;
        private int Rs232TimeoutBootMode = 200;
        private int Rs232TimeoutUserMode = 200;
        /// <summary>
        /// True from MainForm_Load until the form starts closing. timer1_Tick starts polls only
        /// while it holds, and UIBlockingInvoke stops waiting once it turns false.
        /// </summary>
        public bool AppRunning;
        /// <summary>
        /// Set by DisableActionButtons while a read, erase or write runs. While it is set,
        /// ConnectDevices skips its bootloader-still-connected check, so polling leaves the device
        /// to that operation.
        /// </summary>
        public bool ActionInProgress;
        /// <summary>
        /// Gate for polling. timer1_Tick starts a poll only when it is true, ConnectDevices returns
        /// at each checkpoint once it is false, and tsBootModeReadNVRByte throws if it is still
        /// true.
        /// </summary>
        public bool DevConnectionThreadEnabled;
        /// <summary>
        /// Partnumber comes from up to three ReadPartnumber calls on a user-mode device. NvrID
        /// comes from the bootloader or user interface. SKUnumber is set by UpdateUI to the first
        /// eight characters of NvrID.
        /// </summary>
        public string Partnumber;
        public string SKUnumber;
        public string NvrID;
        /// <summary>
        /// Full paths built from HexFilePath plus the HexFile, HexFile2 and later keys. There is at
        /// least one slot even when the count is zero, so HexFiles[0] can hold an auto-loaded file.
        /// </summary>
        public string[] HexFiles;
        /// <summary>
        /// Filled only when ForceFWPartnumberMatch or ForceNVRIDMatch contain true. The arrays then
        /// hold 20 CompatibleFWn and 8 CompatibleNVRIDn values read from the INI.
        /// </summary>
        public bool CheckCompatiblePartnumbers;
        public string[] CompatiblePartnumbers;
        public bool CheckCompatibleNVRIDs;
        public string[] CompatibleNVRIDs;
        /// <summary>
        /// Lower-cased, space-trimmed entries of the comma-separated BootCommands and
        /// ErrorRecoveryCommands keys. Each stays null when its key is empty after trimming.
        /// </summary>
        string[] BootCommands;
        string[] ErrorRecoveryCommands;
        /// <summary>
        /// Shows or hides the Connect To SNMP button; single-click mode hides that button
        /// regardless.
        /// </summary>
        public bool ConnectThroughSNMP;
        public bool ProductionTest;
        public VirtualPIC vpic; //holds all data read/to be written
        /// <summary>
        /// Reader and writer for the file last opened or saved; a new one is made for each file
        /// operation. Its IsValid tells whether the last read parsed.
        /// </summary>
        public HexInterpreter hexint;
        /// <summary>
        /// The active bootloader-mode and user-mode interfaces. DeviceHasChanged disposes both and
        /// replaces them under the mySerialPort lock to match the USB or RS232 choice.
        /// </summary>
        public IBootloader booti;
        public IUserDevice useri;
        /// <summary>
        /// Compiled file script or internal ScriptEngine, and null when none is loaded or compiling
        /// failed. The event calls in this form check it for null before calling.
        /// </summary>
        public Scripting.IScript Script = null;
        /// <summary>
        /// Filled by ReadVersionNumber when a bootloader is found. From 1.05 upward the NVR ID is
        /// also read and shown.
        /// </summary>
        public double BootloaderVersion;
        /// <summary>
        /// Set by the bootloader version read and cleared when a user-mode device is found or when
        /// nothing is found.
        /// </summary>
        public bool DeviceIsPassthroughSlave;

        public string LastWriteResult;
        public bool OpenHexSuccess;
        public string inipath;
        public string logpath;
        internal DeviceManagement _MyDeviceManagement = new DeviceManagement();

        //threading  
        public static MainForm mfref;
        /// <summary>
        /// Runs ConnectDevices. The same worker is reused for every poll, and its IsBusy flag stops
        /// timer1_Tick from starting a second run.
        /// </summary>
        private BackgroundWorker DeviceConnWorker;

        //serial port
        private RS232Comm mySerialPort;

        /// <summary>
        /// USB vendor and product ID lists handed to the HID interfaces when they are built.
        /// </summary>
        public List<UInt16> VendorIDBootList;
        public List<UInt16> ProductIDBootList;
        public List<UInt16> VendorIDUserList;
        public List<UInt16> ProductIDUserList;

        private System.ComponentModel.IContainer components = null;
        internal System.Windows.Forms.CheckBox cbxIDLocs;
        internal System.Windows.Forms.CheckBox cbxConfig;
        public System.Windows.Forms.Button btnErase;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.TextBox tbxMain;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnOpenNVRFile;
        private System.Windows.Forms.Button btnSaveNVRFile;
        private System.Windows.Forms.ToolTip toolTip1;
        public System.Windows.Forms.Button btnConnectToSlave;
        private System.Windows.Forms.Button btnSettings;
        internal System.Windows.Forms.TextBox tbxHIDs;
        private System.Windows.Forms.CheckBox cbxSNMPCardRS232Passthrough;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        public System.Windows.Forms.Panel panel1;
        public System.Windows.Forms.Button btnConnectToSNMP;
        public System.Windows.Forms.Button btnNVROptions;
        private System.Windows.Forms.Button btnSaveHEX;
        public System.Windows.Forms.Button btnEnterBootload;
        private System.Windows.Forms.Button btnOpenHEX;
        public System.Windows.Forms.Button btnRead;
        public System.Windows.Forms.Button btnWrite;
        public System.Windows.Forms.Button btnReset;
        public System.Windows.Forms.Label lblHexFile;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
        public System.Windows.Forms.Label lblBootloaderVersion;
        public System.Windows.Forms.Label lblNvrId;
        public System.Windows.Forms.Label lblConnectionStatus;
        public System.Windows.Forms.ComboBox cbxXmlDesc;
        public System.Windows.Forms.Label lblInstructions;
        public System.Windows.Forms.Button btnAutoWrite;
        public System.Windows.Forms.ProgressBar pgb1;
        public System.Windows.Forms.ListBox lstDebug;
        public System.Windows.Forms.RadioButton radioUSB;
        public System.Windows.Forms.RadioButton radioRs232;
        public System.Windows.Forms.TextBox txtComPort;
        public System.Windows.Forms.Label lblComPort;
        public System.Windows.Forms.TabControl tabControl1;
        public System.Windows.Forms.ProgressBar progressBar1;
        public System.Windows.Forms.Button btnEditScript;
        public System.Windows.Forms.CheckBox cbxEEPROM;
        public System.Windows.Forms.CheckBox cbxProgram;

        /// <summary>
        /// Reads the ini, useinternalscript and programandexit parameters, then opens the INI file.
        /// This must happen before Load, because MainForm_Load reads every setting through ini.
        /// </summary>
        public MainForm(CommandLine.Utility.Arguments parameters)
        {
            string inixml = "";
            InitializeComponent();
            mfref = this;
            CmdLineParams = parameters;

            // Without parameters all three switches stay off and the default INI name is used.
            if (parameters != null)
            {
                if (parameters.HasParameter("ini"))
                {
                    inixml = parameters["ini"];
                }

                if (parameters.HasParameter("useinternalscript"))
                {
                    UseInternalScript = true;
                }

                if (parameters.HasParameter("programandexit"))
                {
                    CommandLineExecution = true;
                }
            }

            // A named INI file is looked up in the executable's folder, and a missing one ends the
            // process with exit code 1.
            if (inixml.Length > 0)
            {
                inipath = Application.ExecutablePath;
                FileInfo fi = new FileInfo(inipath);
                // For example, ini set to site.ini with the program at C:\Tools\Boot.exe gives
                // C:\Tools\site.ini.
                inipath = fi.Directory.ToString() + "\\" + inixml;
                fi = new FileInfo(inipath);

                if (fi.Exists)
                {
                    ini = new IniFile(inipath);                    
                }
                else
                {
                    MessageBox.Show("Specified ini file doesn't exist." + inipath);
                    Environment.Exit(1);
                }
            }
            else
            {
                inipath = Application.ExecutablePath;
                // ToLower lowers the whole path, not just the extension, so C:\Tools\Boot.EXE
                // becomes c:\tools\boot.ini.
                inipath = inipath.ToLower().Replace(".exe", ".ini");
                ini = new IniFile(inipath);
            }

            // The process exit code starts as 1, meaning failure, and stays so unless later code
            // sets another value.
            Environment.ExitCode = 1;
        }

        /// <summary>
        /// Clearing AppRunning stops the timer from starting new polls and lets any
        /// UIBlockingInvoke wait loop end before the serial port is disposed.
        /// </summary>
        public void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            AppRunning = false;
            mySerialPort.Dispose();
        }

        /// <summary>
        /// Finishes startup from the INI settings. It builds the poller and the default USB
        /// interfaces, arranges the form for full or single-click mode, and loads the script if one
        /// is set. In programandexit mode it then starts the single-click run at once.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            VendorIDUserList = new List<UInt16>();
            ProductIDUserList = new List<UInt16>();
            VendorIDBootList = new List<UInt16>();
            ProductIDBootList = new List<UInt16>();

            VendorIDUserList.Add(0x09AE);
            VendorIDUserList.Add(0x03F0);

            // This assigns the same list objects rather than copies, so the boot lists and the
            // user lists are one pair and bootloader and user-mode searches use identical IDs.
            VendorIDBootList = VendorIDUserList;
            ProductIDUserList.Add(0x0008);
            ProductIDBootList = ProductIDUserList;
            // A blank PIC18F4455 image exists from the start, so code that reads vpic.BootSegs
            // before any file is opened does not find vpic null.
            vpic = new VirtualPIC(VirtualPIC.ChipType.PIC18F4455);

            LastWriteResult = "";
            AppRunning = true;
            ActionInProgress = false;
            DeviceConnWorker = new BackgroundWorker();
            // Each timer tick reuses this worker and runs ConnectDevices on a thread-pool thread.
            DeviceConnWorker.DoWork += new DoWorkEventHandler(ConnectDevices);

            // One serial port object, shared by both RS232 interfaces and used as the lock object
            // for poll steps and interface swaps.
            mySerialPort = new RS232Comm();

            // USB HID interfaces are the starting choice, which matches radioUSB being checked
            // when the form is laid out.
            booti = new BootloaderHID(ProductIDBootList, VendorIDBootList, true, mfref);
            useri = new hid_interface(ProductIDUserList, VendorIDUserList, false, mfref);

            DevConnectionThreadEnabled = true;

            lblBootloaderVersion.Text = "";
            this.Text = "Firmware Upgrade tool";
            // The log file is the executable path lower-cased with .exe replaced by .log.
            // tsLogDebug appends to it, and btnAutoWrite_Click and tsClearDebug delete it.
            logpath = Application.ExecutablePath.ToLower().Replace(".exe", ".log");

            string AllowUSB, SingleClickTitle, SceneInstructions, numHexFiles;
            string VerifyFWPartnumber, VerifyNVRID, ConnectSNMP, ProdTestMode_Enabled, AppTitle, HexFile, HexFile2, HexFile3, HexFile4, HexFile5, HexFile6, HexFile7, HexFile8, HexFile9, HexFile10, HexFile11, HexFile12, HexFile13, HexFile14, HexFile15, HexFile16, Cmds, ErrorCmds, SuppressCompl;
            bool NumFilesIsInt = false;

            // Setting the text raises txtComPort_TextChanged, which rebuilds the interfaces
            // through DeviceHasChanged. booti and useri already exist at this point, so that
            // rebuild has objects to dispose.
            txtComPort.Text = ini.IniReadValue("SUITESETTINGS", "COMPORT");
            AutoLoadHexFile = ini.IniReadValue("SUITESETTINGS", "AutoLoadHexFile");
            HexFilePath = ini.IniReadValue("SUITESETTINGS", "HexFilePath");
            UseOneClickUpgrade = ini.IniReadValue("SUITESETTINGS", "UseOneClickUpgrade");
            SingleClickTitle = ini.IniReadValue("SUITESETTINGS", "SingleClickButtonText");
            SceneInstructions = ini.IniReadValue("SUITESETTINGS", "SingleClickInstructions");
            numHexFiles = ini.IniReadValue("SUITESETTINGS", "NumberOfHexFiles");
            AllowUSB = ini.IniReadValue("SUITESETTINGS", "WriteNVRData");
            VerifyFWPartnumber = ini.IniReadValue("SUITESETTINGS", "ForceFWPartnumberMatch");
            VerifyNVRID = ini.IniReadValue("SUITESETTINGS", "ForceNVRIDMatch");
            ConnectSNMP = ini.IniReadValue("SUITESETTINGS", "ConnectThroughSNMP");
            ProdTestMode_Enabled = ini.IniReadValue("SUITESETTINGS", "ProductionTestEnabled");
            AppTitle = ini.IniReadValue("SUITESETTINGS", "ApplicationTitle");
            SuppressCompl = ini.IniReadValue("SUITESETTINGS", "SuppressCompletionDialog");

            // Optional timeout overrides. An empty key keeps the field's default; any other value
            // goes through int.Parse and throws on non-numeric text.
            string SNMPUserTimeout = ini.IniReadValue("SUITESETTINGS", "SNMPCommTimeoutUserMode");
            if (SNMPUserTimeout != "")
                SNMPCommTimeoutUserMode = int.Parse(SNMPUserTimeout);

            string SNMPBootTimeout = ini.IniReadValue("SUITESETTINGS", "SNMPCommTimeoutBootMode");
            if (SNMPBootTimeout != "")
                SNMPCommTimeoutBootMode = int.Parse(SNMPBootTimeout);

            string Rs232BootTimeout = ini.IniReadValue("SUITESETTINGS", "Rs232TimeoutBootMode");
            if (Rs232BootTimeout != "")
                Rs232TimeoutBootMode = int.Parse(Rs232BootTimeout);

            string Rs232UserTimeout = ini.IniReadValue("SUITESETTINGS", "Rs232TimeoutUserMode");
            if (Rs232UserTimeout != "")
                Rs232TimeoutUserMode = int.Parse(Rs232UserTimeout);


            string depath = ini.IniReadValue("SUITESETTINGS", "DeviceConnectionTimeout");
            if (depath != "")
                DeviceConnectionTimeout = int.Parse(depath);

            // Boolean keys count as true when their lower-case text contains true anywhere, so
            // True, TRUE and true all switch the option on.
            ProductionTest = ProdTestMode_Enabled.ToLower().Contains("true");

            SuppressCompletionDialog = SuppressCompl.ToLower().Contains("true");

            SCPFile = ini.IniReadValue("SUITESETTINGS", "SCPFile");

            DebugMode = ini.IniReadValue("SUITESETTINGS", "debugmode").ToLower().Contains("true");

            if (AppTitle.Length > 0)
            {
                this.Text = AppTitle;
            }

            NumHexFiles = myUtils.StringToInt(numHexFiles, out NumFilesIsInt);

            // A count of zero still gets one slot. For example, NumberOfHexFiles=3 gives three
            // slots, filled below from HexFile, HexFile2 and HexFile3.
            if (NumHexFiles == 0)
            {
                HexFiles = new string[1];
            }
            else
            {
                HexFiles = new string[NumHexFiles];
            }

            // A HexFilePath of . means the application's startup folder.
            if (HexFilePath == ".")
            {
                HexFilePath = Application.StartupPath;
            }

            if (VerifyFWPartnumber.ToLower().Contains("true"))
            {
                CheckCompatiblePartnumbers = true;
                CompatiblePartnumbers = new string[20];
                int i = 0;
                int numBoot = 1;
                // numBoot runs one ahead of the index i, so slot 0 gets CompatibleFW1 and slot 19
                // gets CompatibleFW20.
                for (; i < CompatiblePartnumbers.Length; i++, numBoot++)
                {
                    CompatiblePartnumbers[i] = ini.IniReadValue("SUITESETTINGS", "CompatibleFW" + numBoot.ToString());
                }
            }

            if (VerifyNVRID.ToLower().Contains("true"))
            {
                CheckCompatibleNVRIDs = true;
                CompatibleNVRIDs = new string[8];
                CompatibleNVRIDs[0] = ini.IniReadValue("SUITESETTINGS", "CompatibleNVRID1");
                CompatibleNVRIDs[1] = ini.IniReadValue("SUITESETTINGS", "CompatibleNVRID2");
                CompatibleNVRIDs[2] = ini.IniReadValue("SUITESETTINGS", "CompatibleNVRID3");
                CompatibleNVRIDs[3] = ini.IniReadValue("SUITESETTINGS", "CompatibleNVRID4");
                CompatibleNVRIDs[4] = ini.IniReadValue("SUITESETTINGS", "CompatibleNVRID5");
                CompatibleNVRIDs[5] = ini.IniReadValue("SUITESETTINGS", "CompatibleNVRID6");
                CompatibleNVRIDs[6] = ini.IniReadValue("SUITESETTINGS", "CompatibleNVRID7");
                CompatibleNVRIDs[7] = ini.IniReadValue("SUITESETTINGS", "CompatibleNVRID8");
            }

            HexFile = ini.IniReadValue("SUITESETTINGS", "HexFile");
            HexFile2 = ini.IniReadValue("SUITESETTINGS", "HexFile2");
            HexFile3 = ini.IniReadValue("SUITESETTINGS", "HexFile3");
            HexFile4 = ini.IniReadValue("SUITESETTINGS", "HexFile4");
            HexFile5 = ini.IniReadValue("SUITESETTINGS", "HexFile5");
            HexFile6 = ini.IniReadValue("SUITESETTINGS", "HexFile6");
            HexFile7 = ini.IniReadValue("SUITESETTINGS", "HexFile7");
            HexFile8 = ini.IniReadValue("SUITESETTINGS", "HexFile8");
            HexFile9 = ini.IniReadValue("SUITESETTINGS", "HexFile9");
            HexFile10 = ini.IniReadValue("SUITESETTINGS", "HexFile10");
            HexFile11 = ini.IniReadValue("SUITESETTINGS", "HexFile11");
            HexFile12 = ini.IniReadValue("SUITESETTINGS", "HexFile12");
            HexFile13 = ini.IniReadValue("SUITESETTINGS", "HexFile13");
            HexFile14 = ini.IniReadValue("SUITESETTINGS", "HexFile14");
            HexFile15 = ini.IniReadValue("SUITESETTINGS", "HexFile15");
            HexFile16 = ini.IniReadValue("SUITESETTINGS", "HexFile16");

            // Each slot is HexFilePath, a backslash and the matching key's file name. With a count
            // above 16, the slots past the sixteenth stay null.
            if (NumHexFiles >= 1)
                HexFiles[0] = HexFilePath + "\\" + HexFile;
            if (NumHexFiles >= 2)
                HexFiles[1] = HexFilePath + "\\" + HexFile2;
            if (NumHexFiles >= 3)
                HexFiles[2] = HexFilePath + "\\" + HexFile3;
            if (NumHexFiles >= 4)
                HexFiles[3] = HexFilePath + "\\" + HexFile4;
            if (NumHexFiles >= 5)
                HexFiles[4] = HexFilePath + "\\" + HexFile5;
            if (NumHexFiles >= 6)
                HexFiles[5] = HexFilePath + "\\" + HexFile6;
            if (NumHexFiles >= 7)
                HexFiles[6] = HexFilePath + "\\" + HexFile7;
            if (NumHexFiles >= 8)
                HexFiles[7] = HexFilePath + "\\" + HexFile8;
            if (NumHexFiles >= 9)
                HexFiles[8] = HexFilePath + "\\" + HexFile9;
            if (NumHexFiles >= 10)
                HexFiles[9] = HexFilePath + "\\" + HexFile10;
            if (NumHexFiles >= 11)
                HexFiles[10] = HexFilePath + "\\" + HexFile11;
            if (NumHexFiles >= 12)
                HexFiles[11] = HexFilePath + "\\" + HexFile12;
            if (NumHexFiles >= 13)
                HexFiles[12] = HexFilePath + "\\" + HexFile13;
            if (NumHexFiles >= 14)
                HexFiles[13] = HexFilePath + "\\" + HexFile14;
            if (NumHexFiles >= 15)
                HexFiles[14] = HexFilePath + "\\" + HexFile15;
            if (NumHexFiles >= 16)
                HexFiles[15] = HexFilePath + "\\" + HexFile16;

            Cmds = ini.IniReadValue("SUITESETTINGS", "BootCommands");
            // Leading spaces are trimmed, then trailing spaces, then trailing tabs, before the
            // split. Each entry is then lower-cased and space-trimmed, so " Reset, Boot " becomes
            // reset and boot.
            Cmds = Cmds.TrimStart(' ');
            Cmds = Cmds.TrimEnd(' ');
            Cmds = Cmds.TrimEnd('\t');
            if (Cmds.Length > 0)
            {
                BootCommands = Cmds.Split(',');
                for (int i = 0; i < BootCommands.Length; i++)
                {
                    BootCommands[i] = BootCommands[i].ToLower();
                    BootCommands[i] = BootCommands[i].TrimStart(' ');
                    BootCommands[i] = BootCommands[i].TrimEnd(' ');
                }
            }

            ErrorCmds = ini.IniReadValue("SUITESETTINGS", "ErrorRecoveryCommands");
            ErrorCmds = ErrorCmds.TrimStart(' ');
            ErrorCmds = ErrorCmds.TrimEnd(' ');
            ErrorCmds = ErrorCmds.TrimEnd('\t');
            if (ErrorCmds.Length > 0)
            {
                ErrorRecoveryCommands = ErrorCmds.Split(',');
                for (int i = 0; i < ErrorRecoveryCommands.Length; i++)
                {
                    ErrorRecoveryCommands[i] = ErrorRecoveryCommands[i].ToLower();
                    ErrorRecoveryCommands[i] = ErrorRecoveryCommands[i].TrimStart(' ');
                    ErrorRecoveryCommands[i] = ErrorRecoveryCommands[i].TrimEnd(' ');
                }
            }



            lblHexFile.Text = "";
            lblNvrId.Text = "";
            tabControl1.Height = this.Height;
            ConnectThroughSNMP = false;
            if (ConnectSNMP.ToLower().Contains("true"))
                ConnectThroughSNMP = true;

            // The SNMP button follows ConnectThroughSNMP here; single-click mode hides it again
            // below.
            btnConnectToSNMP.Visible = ConnectThroughSNMP;

            cbxEEPROM.Checked = false;
            // The WriteNVRData key ticks cbxEEPROM, which decides whether reads and writes include
            // EEPROM memory.
            if (AllowUSB.ToLower().Contains("true"))
            {
                cbxEEPROM.Checked = true;
            }

            // Unattended runs need single-click mode; without it the process shows a message and
            // exits with code 1.
            if (CommandLineExecution)
            {
                if (!UseOneClickUpgrade.ToLower().Contains("true"))
                {
                    MessageBox.Show("ini file must specify UseOneClickUpgrade as true.  Exiting.");
                    Environment.Exit(1);
                    return;
                }
            }

            // Auto-load uses only the first HexFile key. It stores that path in HexFiles[0], hides
            // the description combo and opens the file now.
            if (AutoLoadHexFile.ToLower().Contains("true"))
            {
                filenamewithpath = HexFilePath + "\\" + HexFile;
                HexFiles[0] = filenamewithpath;

                cbxXmlDesc.Visible = false;

                tsinit_hexfile();
            }

            // Single-click mode hides the manual buttons and moves the status labels, COM port
            // box, combo box, progress bar and radio buttons onto the SingleClick tab. It then
            // removes the Full tab and disposes the SingleClick tab's placeholder labels and
            // progress bar.
            if (UseOneClickUpgrade.ToLower().Contains("true"))
            {
                btnOpenHEX.Visible = false;
                btnWrite.Visible = false;
                btnEnterBootload.Visible = false;
                btnReset.Visible = false;
                btnAutoWrite.Visible = true;
                btnConnectToSNMP.Visible = false;
                if (SingleClickTitle != "")
                {
                    btnAutoWrite.Text = SingleClickTitle;
                }

                lblInstructions.Text = SceneInstructions;

                if (ForceAllowUSBAndRS232)
                {
                    radioRs232.Visible = true;
                    radioUSB.Visible = true;
                }

                // TabPages[1] is still the SingleClick tab here, because the Full tab is removed
                // only further down; after the removal it becomes TabPages[0].
                lblConnectionStatus.Parent = tabControl1.TabPages[1];
                lblNvrId.Parent = tabControl1.TabPages[1];
                lblBootloaderVersion.Parent = tabControl1.TabPages[1];
                lblHexFile.Parent = tabControl1.TabPages[1];
                lblComPort.Parent = tabControl1.TabPages[1];
                txtComPort.Parent = tabControl1.TabPages[1];
                cbxXmlDesc.Parent = tabControl1.TabPages[1];
                txtComPort.BringToFront();

                pgb1.Parent = tabControl1.TabPages[1];
                // pgb1 takes the position of progressBar1, which is disposed a few lines further
                // on.
                pgb1.Location = progressBar1.Location;

                radioRs232.Parent = tabControl1.TabPages[1];
                radioUSB.Parent = tabControl1.TabPages[1];

                tabControl1.TabPages.Remove(tabPage1);
                tabControl1.TabPages[0].Show();
                tabControl1.TabPages[0].Text = "";

                label1.Dispose();
                label2.Dispose();
                label3.Dispose();
                label4.Dispose();
                progressBar1.Dispose();
            }

            // A non-empty SCPFile turns on script mode. The value internal is refused and closes
            // the application.
            if (!(SCPFile.Length == 0))
            {
                if (SCPFile == "internal")
                {
                    MessageBox.Show("SCPFile = Internal option is no longer available.  Instead use command line option -useinternal");
                    Application.Exit();
                    return;
                }
                else
                {
                    UseSCPFile = true;

                    if (UseInternalScript)
                    {
                        tsLogDebug("Running internal script testcript.cs  (Specified in ini file's SCPFile parameter)");
                    }

                    if (DebugMode)
                    {
                        // The window grows to 390 by 589 so that lstDebug, which sits below the
                        // tab control at y=332, becomes visible.
                        this.Width = 390;
                        this.Height = 589;
                    }
                    // The script path is resolved against the startup folder. LoadScript ignores
                    // it when UseInternalScript is set.
                    LoadScript(Application.StartupPath + "\\" + SCPFile);
                }
            }

            if(CommandLineExecution)
            {
                // In unattended runs the single-click handler is called straight from Load with
                // null sender and arguments.
                btnAutoWrite.Enabled = false;
                btnAutoWrite_Click(null, null);
            }
        }


        /// <summary>
        /// Shows the name of filenamewithpath and opens it as the current hex image. A missing file
        /// only produces a message box, so callers must set filenamewithpath first.
        /// </summary>
        public void tsinit_hexfile()
        {
            if (System.IO.File.Exists(filenamewithpath))
            {
                UIBlockingInvoke(delegate
                {
                    btnOpenHEX.Visible = false;
                    lblHexFile.Visible = true;
                    FileInfo fi = new FileInfo(filenamewithpath);
                    lblHexFile.Text = "Loaded hex file: " + fi.Name;
                });
                tsOpenHEX(filenamewithpath);
            }
            else
            {
                MessageBox.Show("Hex file not found: " + filenamewithpath);
            }
        }


        public void bw_Read(object sender, DoWorkEventArgs e)
        {
            // Worker body for Read. It reads into the existing vpic, or a new blank image, with
            // the memory flags taken from the checkboxes.
            if (booti == null)
            {
                return;
            }

            VirtualPIC File;

            if (vpic != null)
            {
                File = vpic;
            }
            else
            {
                File = new VirtualPIC(VirtualPIC.ChipType.PIC18F4455);
            }

            File.WriteProgMem = false;
            File.WriteEEPROM = false;
            File.WriteIDLocs = false;
            File.WriteConfigWords = false;

            if (cbxProgram.Checked == true)
            {
                File.WriteProgMem = true;
            }

            if (cbxEEPROM.Checked == true)
            {
                File.WriteEEPROM = true;
            }

            // ref lets Read hand back the image. Only a return of 1 counts as success and puts the
            // image in e.Result; any other code leaves the result null and marks the bootloader
            // lost so the next poll searches again.
            uint ReadReturn = booti.Read(ref File);
            if (ReadReturn != 1)
            {
                MessageBox.Show("Read Failed, Error Code: " + ReadReturn.ToString());
                ActionInProgress = false;
                booti.DeviceDetected = false;
            }
            else
            {
                e.Result = File;
            }
        }

        public void bw_ReadCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string tempfile;

            ReEnableActionButtons();

            // A null result means the read failed or did not run.
            if (e.Result != null)
            {
           
                vpic = (VirtualPIC)e.Result;
                // The read image is written to a temporary hex file and reopened through
                // tsOpenHEX, so read data goes through the same parse and UI refresh as a file the
                // user opens.
                tempfile = System.IO.Path.GetTempFileName();
                hexint = new HexInterpreter(tempfile);
                // The boot info table is put into the image first so it goes into the file. The
                // second WriteHEX argument is true, as when the Save HEX dialog's boot-region box
                // is ticked.
                vpic.WriteBootInfoTable();
                hexint.WriteHEX(vpic, true);
                tsOpenHEX(tempfile);
                tempfile = null;
                lblMessage.Text = "Read Complete";
            }
            else
            {
                lblMessage.Text = "Read Failed";
            }

        }

        /// <summary>
        /// Worker body for Erase, which erases using the form's vpic. A return of 1 means success;
        /// any other code shows a message, clears ActionInProgress and marks the bootloader lost.
        /// </summary>
        public void bw_Erase(object sender, DoWorkEventArgs e)
        {
            uint EraseReturn;

            if (booti == null)
            {
                return;
            }

            VirtualPIC File = (VirtualPIC)e.Argument;
            EraseReturn = booti.Erase(this.vpic);
            if(EraseReturn == 1)
            {
                e.Result = "Erased";
            }
            else
            {
                e.Result = "Erase Failed";
                MessageBox.Show("Erase Failed, Error Code: " + EraseReturn.ToString());
                ActionInProgress = false;
                booti.DeviceDetected = false;
            }
        }

        public void bw_EraseCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ReEnableActionButtons();

            lblMessage.Text = e.Result.ToString();
        }

        /// <summary>
        /// Worker body for Write, taking the image passed to RunWorkerAsync. A return of 1 is
        /// success, 5 is reported as a mismatch, and any other code as a plain failure.
        /// </summary>
        public void bw_Write(object sender, DoWorkEventArgs e)
        {
            uint WriteReturn;

            if (booti == null)
            {
                return;
            }

            VirtualPIC File = (VirtualPIC)e.Argument;
            WriteReturn = booti.Write(ref File);

            if (WriteReturn == 1)
            {
                e.Result = "Write Complete";
                // tsStatusShow switches to the UI thread with the synchronous Invoke and shows a
                // modal dialog, so this worker does not finish until the pass or fail window is
                // closed.
                if(ShowStatusAfterWrite)
                    tsStatusShow(true);
            }
            else
            {
                if (WriteReturn == 5)
                    e.Result = "Write Failed Mismatch.";
                else
                    e.Result = "Write Failed";
                // On any failure the bootloader is marked lost so the next poll searches again.
                ActionInProgress = false;
                booti.DeviceDetected = false;
                if(ShowStatusAfterWrite)
                    tsStatusShow(false);
            }

            // Cleared after every write, so production-test status covers only the write that
            // armed it.
            ShowStatusAfterWrite = false;
        }


        /// <summary>
        /// Calls itself again on the UI thread through the synchronous Invoke, then shows
        /// StatusForm modally in its pass or fail state.
        /// </summary>
        public void tsStatusShow(bool Pass)
        {
            if (this.InvokeRequired == true)
            {
                MethodInvoker mi = delegate {        tsStatusShow(Pass);    };
                this.Invoke(mi);
                return;
            }
            else
            {

                StatusForm sf;              
                sf = new StatusForm();

                if (Pass)
                    sf.Pass();
                else
                    sf.Fail();

                sf.ShowDialog();
            }
        }

        /// <summary>
        /// Selects the RS232 interface.
        /// </summary>
        public void tsForceRS232()
        {
            // The CheckedChanged handler is also called directly, so the interfaces are rebuilt
            // even when RS232 was already selected and no change event fires.
            UIBlockingInvoke( delegate { 
                radioRs232.Checked = true;
                radioUSB.Checked = false;
                radioRs232_CheckedChanged (this, new EventArgs());
                });
        }

        /// <summary>
        /// Same as tsForceRS232, but selects USB. The handler is called directly so the interfaces
        /// are rebuilt even if USB was already checked.
        /// </summary>
        public void tsForceUSB()
        {
            UIBlockingInvoke(delegate
            {
                radioRs232.Checked = false;
                radioUSB.Checked = true;
                radioUSB_CheckedChanged(this, new EventArgs());
            });
        }


        /// <summary>
        /// Stores the result text in LastWriteResult, sets WriteCompleteEvent and then tells the
        /// script. Exceptions, such as when the worker left no result, are only written to debug
        /// output.
        /// </summary>
        private void bw_WriteCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ReEnableActionButtons();
            try
            {
                lblMessage.Text = e.Result.ToString();
                LastWriteResult = e.Result.ToString();
                WriteCompleteEvent.Set();

                // if specified, call a script function to run when write is complete
                if (Script != null)
                {
                    Script.eventWriteCompleted();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("bw_WriteCompleted Exception: " + ex.Data);
            }
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Runs on the UI thread every 300 ms and starts a poll only when the last one has
            // finished.
            if(AppRunning && DevConnectionThreadEnabled)
            {
                lock (timer1)
                {

                    if (DeviceConnWorker.IsBusy)
                        return;
                }
                DeviceConnWorker.RunWorkerAsync();              
            }
        }

        /// <summary>
        /// Closes the polling gate and waits for a running poll to return, checking 1000 times 10
        /// ms apart, about 10 s in all. It throws if the poll is still busy on the last check.
        /// </summary>
        public void tsStopDeviceConnectionThread()
        {
            DevConnectionThreadEnabled = false;

            //wait until thread exits
            for (int i = 0; i < 1000; i++)
            {
                if (DeviceConnWorker.IsBusy)
                {
                    if (i == 999)
                    {
                        throw new ArgumentException("Device Connection thread failed to exit.");
                    }
                    Thread.Sleep(10);
                    // DoEvents lets the UI thread run the UpdateUI or DeviceHasChanged calls the
                    // poll has posted with BeginInvoke while this method waits.
                    Application.DoEvents();
                }
            }
        }

        public void tsStartDeviceConnectionThread()
        {
            // Only reopens the gate; the next timer tick starts the next poll.
            DevConnectionThreadEnabled = true;
        }

        /// <summary>
        /// One poll pass on the worker thread. In order, it checks that a known bootloader is still
        /// there, checks that a known user-mode device is still there, then searches for a
        /// bootloader and then for a user-mode device. The gate is checked again between steps so a
        /// stop request takes effect quickly.
        /// </summary>
        public void ConnectDevices(object sender, DoWorkEventArgs e)
        {
            MethodInvoker mi = UpdateUI;
            MethodInvoker mii = DeviceHasChanged;
            bool PartnumberfoundinUserMode;

            if (booti != null && useri != null)
            {
                //checking for connection loss
                lock (mySerialPort)
                {
                    if (booti != null && booti.DeviceDetected && !ActionInProgress)
                    {
                        if (!booti.VerifyStillConnected())
                        {
                            booti.DeviceDetected = false;
                            if (Script != null)
                            {
                                Script.eventBootDeviceLost();
                            }
                            // A lost device posts DeviceHasChanged, which rebuilds both interfaces
                            // on the UI thread, and the poll ends.
                            this.BeginInvoke(mii);
                            return;
                        }
                    }
                }

                if (!DevConnectionThreadEnabled)
                    return;

                lock (mySerialPort)
                {
                    if (useri != null && useri.DeviceDetected)
                    {
                        if (!useri.VerifyStillConnected())
                        {
                            useri.DeviceDetected = false;

                            if (Script != null)
                            {
                                Script.eventUserDeviceLost();
                            }

                            if (useri.DeviceDetected == false )
                            {
                                    this.BeginInvoke(mii);
                            }
                            return;
                        }
                    }
                }


                if (!DevConnectionThreadEnabled)
                    return;
                //look for bootloader device

                lock (mySerialPort)
                {
                    // The bootloader search runs first, so a unit in bootloader mode is claimed
                    // before the user-mode search is tried.
                    if (!booti.DeviceDetected && !useri.DeviceDetected)
                    {
                        ActionInProgress = false;
                        if (booti.FindDevice()  )
                        {
                            if (booti.ReadVersionNumber(ref BootloaderVersion, ref DeviceIsPassthroughSlave))
                            {
                                // Only bootloaders at version 1.05 or later are asked for the NVR
                                // ID.
                                if (BootloaderVersion >= 1.05)
                                    booti.ReadNvrId(ref NvrID);
                                booti.DeviceDetected = true;
                                if (Script != null)
                                {
                                    Script.eventBootDeviceDetected();
                                }
                            }
                            // UpdateUI is posted even when the version read fails. DeviceDetected
                            // then stays false and the next poll searches again.
                            this.BeginInvoke(mi);
                        }
                    }
                }


                if (!DevConnectionThreadEnabled)
                    return;
                lock (mySerialPort)
                {
                    if (!useri.DeviceDetected && !booti.DeviceDetected)
                    {
                        // Waits half a second before the user-mode search, then checks the gate
                        // again, since a stop may have arrived during the sleep.
                        System.Threading.Thread.Sleep(500);
                        if (!DevConnectionThreadEnabled)
                            return;
                        ActionInProgress = false;
                        if (useri.FindDevice())
                        {
                            DeviceIsPassthroughSlave = false;
                            Partnumber = "";
                            SKUnumber = "";
                            //3 read attempts for partnumber
                            PartnumberfoundinUserMode = useri.ReadPartnumber(ref Partnumber);
                            // Up to two retries follow a failed part-number read. The device is
                            // marked detected whether or not any read succeeded.
                            if (!PartnumberfoundinUserMode)
                                PartnumberfoundinUserMode = useri.ReadPartnumber(ref Partnumber);
                            if (!PartnumberfoundinUserMode)
                                PartnumberfoundinUserMode = useri.ReadPartnumber(ref Partnumber);

                            // The NVR ID is read only when the image's DisplayNVRID entry is
                            // non-zero, using its NVRIDAddress and NVRIDNumberOfBytes entries.
                            if (vpic != null && (vpic.BootSegs.GetNamedItem("DisplayNVRID").Value != 0))
                            {
                                useri.ReadNvrID(vpic.BootSegs.GetNamedItem("NVRIDAddress").Value,
                                    vpic.BootSegs.GetNamedItem("NVRIDNumberOfBytes").Value, ref NvrID);
                            }
                            useri.DeviceDetected = true;
                            if (Script != null)
                            {
                                Script.eventUserDeviceDetected();
                            }
                            this.BeginInvoke(mi);
                        }
                    }
                }
                if (!DevConnectionThreadEnabled)
                    return;
                // Nothing was found, so UpdateUI is posted and the form shows that it is still
                // searching.
                if (!booti.DeviceDetected && !useri.DeviceDetected)
                {
                    ActionInProgress = false;
                    this.BeginInvoke(mi);
                }
            }
        }

        /// <summary>
        /// Must run on the UI thread. The user-mode block, the bootloader block and the
        /// nothing-found block run in that order. If both flags are set, the bootloader block's
        /// text and buttons win because they are applied last.
        /// </summary>
        public void UpdateUI()
        {
            if( UsingScriptUpdateUI && Script != null)
            {
                Script.eventUpdateUI();
                return;
            }

            lblBootloaderVersion.Visible = false;

            if (useri.DeviceDetected)
            {
                lblConnectionStatus.Text = "Device found: Firmware=" + Partnumber;
                lblNvrId.Text = "";

                if (vpic != null && (vpic.BootSegs.GetNamedItem("DisplayNVRID").Value != 0))
                {
                    if (NvrID != null)
                    {
                        // SKUnumber is the first eight characters of an NVR ID at least eight
                        // long, so 12345678AB gives 12345678. A shorter ID blanks both the label
                        // and the SKU.
                        if (NvrID.Length >= 8)
                        {
                            lblNvrId.Text = "NVR ID=" + NvrID;
                            SKUnumber = NvrID.Substring(0, 8);
                        }
                        else
                        {
                            lblNvrId.Text = "";
                            SKUnumber = "";
                        }
                    }
                }
                if (DeviceIsPassthroughSlave)
                {
                    lblNvrId.Text += " Passthrough Slave " + PassthroughSlaveNumber;
                }

                // Any user-mode device counts as a valid part and SKU here, and the
                // bootloader-only buttons are disabled.
                ValidPartNumber = true;
                ValidSkuNumber = true;
                btnRead.Enabled = false;
                btnErase.Enabled = false;
                btnWrite.Enabled = false;
                btnReset.Enabled = false;

                if(LastFileName != null)
                    btnEnterBootload.Enabled = ValidPartNumber && ValidSkuNumber;   

                btnConnectToSlave.Enabled = true;
            }

            if (booti.DeviceDetected)
            {
                lblConnectionStatus.Text = "Ready.";
                lblNvrId.Text = "";
                btnReset.Enabled = true;

                if (LastFileName != null)
                {
                    btnWrite.Enabled = true;
                }

                btnEnterBootload.Enabled = false;
                btnConnectToSlave.Enabled = false;
                // -1 marks an unknown version. Other values are shown with two decimals, so 1.5
                // appears as 1.50.
                if (BootloaderVersion != -1)
                {
                    lblBootloaderVersion.Text = "Bootloader version: " + BootloaderVersion.ToString("0.00");
                    lblBootloaderVersion.Visible = true;
                }

                lblNvrId.Text = "";
                if (BootloaderVersion >= 1.05)
                {
                    if (NvrID != null)
                        lblNvrId.Text = "NVR ID=" + NvrID;
                }
                if(DeviceIsPassthroughSlave)
                { 
                    lblNvrId.Text += " Passthrough Slave " + PassthroughSlaveNumber;
                }
            }

            if (!useri.DeviceDetected && !booti.DeviceDetected)
            {
                ValidPartNumber = false;
                ValidSkuNumber = false;
                lblConnectionStatus.Text = "Searching for device...";
                lblNvrId.Text = "";
                btnRead.Enabled = false;
                btnErase.Enabled = false;
                btnWrite.Enabled = false;
                btnReset.Enabled = false;
                btnEnterBootload.Enabled = false;
                btnConnectToSlave.Enabled = true;
                DeviceIsPassthroughSlave = false;
            }
        }

        /// <summary>
        /// Clears the part number and rebuilds the interfaces on the UI thread, blocking the caller
        /// until that is done.
        /// </summary>
        public void tsDeviceHasChanged()
        {
            Partnumber = "";
            UIBlockingInvoke( 
                delegate 
                {
                    DeviceHasChanged(100);   
                }
                );
        }

        /// <summary>
        /// Parameterless overload so it fits MethodInvoker for BeginInvoke from the poll; it uses a
        /// 100 ms restart delay.
        /// </summary>
        private void DeviceHasChanged()
        {
            DeviceHasChanged(100);
        }

        /// <summary>
        /// Stops polling, disposes both interfaces and builds new ones for the selected transport,
        /// using settings from vpic's BootSegs. It then refreshes the UI, sleeps RestartDelay ms
        /// and reopens the polling gate. Its callers run it on the UI thread, so the form does not
        /// respond during that sleep.
        /// </summary>
        private void DeviceHasChanged(int RestartDelay)
        {
            useri.DeviceDetected = false;
            booti.DeviceDetected = false;
            tsStopDeviceConnectionThread();

            //figure out RS232 parameters
            string bootRs232Baud, userRs232Baud;
            int MaxWriteSize, DeviceLayer, ProtocolStyle;
            // Without an image the defaults are 32-byte writes, layer 0, protocol style 0, 19200
            // baud in bootloader mode and 2400 baud in user mode.
            if (vpic == null)
            {
                MaxWriteSize = 32;
                DeviceLayer = 0;
                ProtocolStyle = 0;
                bootRs232Baud = "19200";
                userRs232Baud = "2400";
            }
            else
            {
                MaxWriteSize = vpic.BootSegs.GetNamedItem("MaxWriteSize").Value;
                DeviceLayer = vpic.BootSegs.GetNamedItem("DeviceLayer").Value;
                ProtocolStyle = vpic.BootSegs.GetNamedItem("ProtocolStyle").Value;
                bootRs232Baud = vpic.BootSegs.GetNamedItem("BootloadModeBaudRate").Val;
                userRs232Baud = vpic.BootSegs.GetNamedItem("UserModeBaudRate").Val;
            
            }

            bool UseSharpPacket;
            // Protocol style 2 turns on the sharp packet format, and only on the user-mode
            // interface.
            if(ProtocolStyle == 2)
            {
                UseSharpPacket = true;
            }
            else
            {
                UseSharpPacket = false;
            }

                if (radioRs232.Checked)  //user wants rs232 used
                {
                    lock (mySerialPort)
                    {
                        useri.Dispose();     
                        booti.Dispose();     

                        // Passthrough ignores the image's baud rates and uses 57600 for both modes
                        // with the SNMP timeouts. It also sets SNMPPassthrough on the shared port.
                        if (cbxSNMPCardRS232Passthrough.Checked)
                        {
                            useri = new UserRS232(mySerialPort, "COM" + txtComPort.Text, "57600", SNMPCommTimeoutUserMode, mfref);
                            booti = new BootloaderRS232(mySerialPort, "COM" + txtComPort.Text, "57600", SNMPCommTimeoutBootMode, MaxWriteSize, mfref);
                            mySerialPort.SNMPPassthrough = true;
                            useri.UseSharpPacket = UseSharpPacket;
                            useri.DeviceLayer = DeviceLayer;
                            booti.DeviceLayer = DeviceLayer;
                            useri.DeviceAddress = 0;
                            booti.DeviceAddress = 0;
                        }
                        else
                        {
                            // Both interfaces wrap the same mySerialPort, the object that each
                            // poll step locks on.
                            useri = new UserRS232(mySerialPort, "COM" + txtComPort.Text, userRs232Baud, Rs232TimeoutUserMode, mfref);
                            booti = new BootloaderRS232(mySerialPort, "COM" + txtComPort.Text, bootRs232Baud, Rs232TimeoutBootMode, MaxWriteSize, mfref);
                            mySerialPort.SNMPPassthrough = false;

                            useri.UseSharpPacket = UseSharpPacket;
                            useri.DeviceLayer = DeviceLayer;
                            booti.DeviceLayer = DeviceLayer;
                            useri.DeviceAddress = 0;
                            booti.DeviceAddress = 0;
                        }
                    }

                    lblComPort.Visible = true;
                    txtComPort.Visible = true;
                }
                // USB rebuilds the HID interfaces from the shared vendor and product ID lists and
                // hides the COM port box.
                if (radioUSB.Checked)  //user wants usb used
                {
                    lock (mySerialPort)
                    {
                        useri.Dispose();
                        booti.Dispose();
                        booti = new BootloaderHID(ProductIDBootList, VendorIDBootList, true, mfref);
                        useri = new hid_interface(ProductIDUserList, VendorIDUserList, false, mfref);
                        useri.UseSharpPacket = UseSharpPacket;
                        useri.DeviceLayer = DeviceLayer;
                        booti.DeviceLayer = DeviceLayer;
                        useri.DeviceAddress = 0;
                        booti.DeviceAddress = 0;
                    }
                    lblComPort.Visible = false;
                    txtComPort.Visible = false;
                }

          
            // The flags are cleared on the new objects so the next poll starts a fresh search.
            useri.DeviceDetected = false;
            booti.DeviceDetected = false;
            UpdateUI();

            System.Threading.Thread.Sleep(RestartDelay);
            tsStartDeviceConnectionThread();
        }

        /// <summary>
        /// Clears the text box, loads the chosen NVR file into vpic and, when the parse is valid,
        /// shows the image as text.
        /// </summary>
        public void btnOpenNVRFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "NVR files (*.nvr)|*.nvr|All files (*.*)|*.*";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                tbxMain.Clear();

                tsOpenNVRFile(ofd.FileName);

                if (hexint.IsValid == true)
                {
                    lblMessage.Text = "NVR Open Succeeded";
                    tbxMain.AppendText(vpic.ToString());
                }
                else
                {
                    lblMessage.Text = "Errors opening NVR";
                }
            }
        }

        /// <summary>
        /// Returns false for a missing file without changing anything. Otherwise it records the
        /// file as LastFileName and reads the NVR data into the current vpic rather than a new
        /// image, creating one only when vpic is null.
        /// </summary>
        public bool tsOpenNVRFile(string FileName)
        {
            FileInfo fi = new FileInfo(FileName);
            if (!fi.Exists)
                return false;

            LastFileName = FileName;
            hexint = new HexInterpreter(FileName);
            if (vpic == null)
                vpic = new VirtualPIC(VirtualPIC.ChipType.PIC18F4455);
            hexint.ReadNVRFile(vpic);

            if (hexint.IsValid == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// EEPROM cells holding 0x100, which is outside byte range, count as unset and are skipped;
        /// every other cell is written to the user-mode device and checked. Polling is stopped for
        /// the whole write and restarted on each return path, and pgb1 counts bytes written.
        /// </summary>
        public bool tsWriteNVRInVPIC()
        {
            // count the number of set bytes
            int NBytesToWrite = 0;
            int i = 3;
            // This first pass counts set cells over the whole EEPROM array to size the progress
            // bar. The write pass below stops at the image's NumberOfEEPROMBytes.
            for (i = 0; i < vpic.EEPROM.Length; i++)
            {
                if(vpic.EEPROM[i] != 0x100)
                {
                    NBytesToWrite++;
                }
            }

            UIBlockingInvoke( delegate
                {
                    pgb1.Visible = true;
                    pgb1.Minimum = 0;
                    pgb1.Maximum = NBytesToWrite;
                }
                );

            int NBytesWritten = 0;
            tsStopDeviceConnectionThread();
            for (i = 0; i < vpic.BootSegs.GetNamedItem("NumberOfEEPROMBytes").Value; i ++ )
            {
                if (vpic.EEPROM[i] != 0x100)
                {
                    if (UseNVRPageWrite)
                    {
                        // A page write needs four set cells in a row starting at i. For example,
                        // set cells 10 to 13 go as one 4-byte write and the loop moves on to 14; a
                        // gap falls back to single-byte writes.
                        if ((i + 3) < vpic.EEPROM.Length && vpic.EEPROM[i + 1] != 0x100 && vpic.EEPROM[i + 2] != 0x100 && vpic.EEPROM[i + 3] != 0x100)
                        {
                            byte[] Data = new byte[4];
                            int j;
                            // Allows up to four attempts, with j going from 3 down to 0. The whole
                            // write is abandoned with false only if the last attempt does not
                            // verify.
                            for (j = 3; j >= 0; j--)
                            {
                                Data[0] = (byte)vpic.EEPROM[i];
                                Data[1] = (byte)vpic.EEPROM[i + 1];
                                Data[2] = (byte)vpic.EEPROM[i + 2];
                                Data[3] = (byte)vpic.EEPROM[i + 3];
                                if (tsPageWriteNVRWithVerify(i, Data) == false)
                                {
                                    //retry a few times
                                    if (j == 0)
                                    {
                                        UIBlockingInvoke(delegate { pgb1.Visible = false; });
                                        tsStartDeviceConnectionThread();
                                        return false;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                else
                                {
                                    break;
                                }
                            }
                            i += 3;
                            NBytesWritten += 4;
                            UIBlockingInvoke(delegate { pgb1.Value = NBytesWritten; }
                            );
                            continue; //continue i loop
                        }
                    }
                    // A single-byte write that does not verify ends the whole write at once, with
                    // no retry.
                    if (tsWriteNVRByteWithVerify(i, (byte)vpic.EEPROM[i]) == false)
                    {
                        UIBlockingInvoke(delegate { pgb1.Visible = false; });
                        tsStartDeviceConnectionThread();
                        return false;
                    }

                    NBytesWritten++;
                    UIBlockingInvoke(delegate { pgb1.Value = NBytesWritten; }
                        );
                }
            }
            UIBlockingInvoke(delegate { pgb1.Visible = false; });
            tsStartDeviceConnectionThread();
            return true;
        }


        /// <summary>
        /// The file name is taken relative to the startup folder. In unattended runs no message box
        /// is shown.
        /// </summary>
        public bool tsWriteNVRFile(string NVRFileToWrite)
        {
            if (tsOpenNVRFile(Application.StartupPath + "\\" +  NVRFileToWrite) == false)
            {
                if (CommandLineExecution == false)
                {
                    MessageBox.Show("Failed to open NVR file");
                }

                return false;
            }
            return tsWriteNVRInVPIC();
        }

        public void btnSaveNVRFile_Click(object sender, EventArgs e)
        {
            SaveFileDialog ofd = new SaveFileDialog();
            ofd.Filter = "NVR files (*.nvr)|*.nvr|All files (*.*)|*.*";

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // Saves the whole current image through a new interpreter bound to the chosen
                // file.
                hexint = new HexInterpreter(ofd.FileName);
                VirtualPIC vpictemp = vpic;
                hexint.WriteNVRFile(vpictemp);
                lblMessage.Text = "NVR file saved";
            }
        }

        public void btnOpenHEX_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // The dialog starts in the application folder. Parsing and the UI refresh happen in
            // tsOpenHEX.
            ofd.InitialDirectory = Application.StartupPath;
            ofd.Filter = "HEX files (*.hex)|*.hex|All files (*.*)|*.*";
            OpenHexSuccess = false;

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                tsOpenHEX(ofd.FileName);
                FileInfo fi = new FileInfo(ofd.FileName);
                lblHexFile.Text = "Loaded hex file: " + fi.Name;
            }
        }
        
        public bool tsOpenHEX(string filename)
        {
            return tsOpenHEX(filename, false);
        }

        /// <summary>
        /// Replaces vpic with a fresh image parsed from filename, all on the UI thread, and blocks
        /// the caller until done. The return value is OpenHexSuccess as set inside the delegate.
        /// </summary>
        public bool tsOpenHEX(string filename, bool Enc)
        {
            OpenHexSuccess = false;

            if (!System.IO.File.Exists(filename))
                return false;

            UIBlockingInvoke(
                delegate
                {
                    tbxMain.Clear();
                    LastFileName = filename;
                    hexint = new HexInterpreter(filename);
                    vpic = new VirtualPIC(VirtualPIC.ChipType.PIC18F4455);

                    hexint.ReadHEX(vpic);
                    tbxMain.AppendText(vpic.ToString());

                    if (hexint.IsValid == true)
                    {
                        tsStopDeviceConnectionThread();
                        useri.DeviceDetected = false;   // forces code update when considered new
                        // A new image can change transport, baud rate and packet style, so the
                        // interfaces are rebuilt. DeviceHasChanged stops and restarts polling
                        // itself; the stop and start around these calls keep polling closed
                        // through UpdateButtons too, which may rebuild again.
                        DeviceHasChanged();
                        UpdateUI();
                        UpdateButtons();
                        tsStartDeviceConnectionThread();
                        OpenHexSuccess = true;
                        lblMessage.Text = "HEX Open Succeeded";
                    }
                    else
                    {
                        lblMessage.Text = "Errors opening HEX";
                    }
                }
              );
            return OpenHexSuccess;
        }


        /// <summary>
        /// Lets the user edit boot settings in SaveHexDialog before saving. Those settings are
        /// copied into vpic and its boot info table first. Whether the dialog's boot-region box is
        /// ticked becomes WriteHEX's second argument.
        /// </summary>
        public void btnSaveHEX_Click(object sender, EventArgs e)
        {
            lblMessage.Text = "";
            if (( vpic == null))
            {
                MessageBox.Show("No data to save.");
            }
            else   
            {
                SaveHexDialog shd = new SaveHexDialog(vpic);
                shd.ShowDialog();

                if (shd.Result != DialogResult.OK)
                    return;

                //sets up vpic with configuration info from these components
                shd.SaveBootInfoToVPic();
                shd.Close();

                vpic.WriteBootInfoTable();
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Filter = "HEX files (*.hex)|*.hex|All files (*.*)|*.*";

                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    hexint = new HexInterpreter(sfd.FileName);
                    VirtualPIC vpictemp = vpic;
                    if (shd.cbxSaveBootRegion.Checked)
                    {
                        hexint.WriteHEX(vpictemp, true);
                    }
                    else
                    {
                        hexint.WriteHEX(vpictemp, false);
                    }
                    lblMessage.Text = "HEX file saved";
                }
            }
        }


        /// <summary>
        /// Matches the transport radios to the image. USB-only forces USB and RS232-only forces
        /// RS232, rebuilding the interfaces if the selection changed, and hides the radios unless
        /// ForceAllowUSBAndRS232 is set. With both supported the radios show unless
        /// DisallowUSBAndRS232 is set; with neither, they are left as they are.
        /// </summary>
        public void UpdateButtons()
        {
            if (vpic == null)
                return;

            if (vpic.BootSegs.GetNamedItem("USBBootloadingSupported").Value != 0)
            {
                if (vpic.BootSegs.GetNamedItem("RS232BootloadingSupported").Value == 0)
                {
                    if (!radioUSB.Checked)
                    {
                        radioUSB.Checked = true;
                        radioRs232.Checked = false;
                        DeviceHasChanged();
                    }
                    if (!ForceAllowUSBAndRS232)
                    {
                        radioRs232.Visible = false;
                        radioUSB.Visible = false;
                    }
                }
                else
                {
                    if (!DisallowUSBAndRS232)
                    {
                        radioRs232.Visible = true;
                        radioUSB.Visible = true;
                    }
                }
            }
            else if (vpic.BootSegs.GetNamedItem("RS232BootloadingSupported").Value != 0)
            {
                if (!radioRs232.Checked)
                {
                    radioUSB.Checked = false;
                    radioRs232.Checked = true;
                    DeviceHasChanged();
                }

                if (!ForceAllowUSBAndRS232)
                {
                    radioRs232.Visible = false;
                    radioUSB.Visible = false;
                }
            }

            // Connect To Slave appears only for images whose DeviceIsRS232Slave entry is non-zero.
            if (vpic.BootSegs.GetNamedItem("DeviceIsRS232Slave").Value != 0)
            {
                btnConnectToSlave.Visible = true;
            }
            else
                btnConnectToSlave.Visible = false;

        }


        /// <summary>
        /// Marks an action in progress and disables every device button. The worker completion
        /// handlers undo this through ReEnableActionButtons.
        /// </summary>
        public void DisableActionButtons()
        {
            ActionInProgress = true;
            btnReset.Enabled = false;
            btnEnterBootload.Enabled = false;
            btnConnectToSlave.Enabled = false;
            btnConnectToSNMP.Enabled = false;
            btnErase.Enabled = false;
            btnRead.Enabled = false;
            btnWrite.Enabled = false;
        }

        /// <summary>
        /// Re-enables only what the current connection allows. A bootloader gets Reset, plus Read
        /// when a file is loaded. A user-mode device gets Connect To Slave, plus Enter Bootload
        /// when part and SKU are valid. Write and Erase stay disabled.
        /// </summary>
        public void ReEnableActionButtons()
        {
            ActionInProgress = false;
            if (booti.DeviceDetected == true)
            {
                btnReset.Enabled = true;
                if (LastFileName != null)
                {
                    btnRead.Enabled = true;
                }
            }

            if (useri.DeviceDetected == true)
            {
                 if(ValidPartNumber && ValidSkuNumber)
                    btnEnterBootload.Enabled = true;
                btnConnectToSlave.Enabled = true;
            }

            btnConnectToSNMP.Enabled = true;

        }

        public void btnRead_Click(object sender, EventArgs e)
        {
            // A loaded file must supply the target's settings before a read is allowed.
            if (LastFileName == null)
            {
                lblMessage.Text = "Settings not available. Read not allowed. (Load a hex file for this platform to enable Read)";
                return;
            }

            DisableActionButtons();

            if (vpic == null)
                vpic = new VirtualPIC(VirtualPIC.ChipType.PIC18F4455);

            vpic.WriteProgMem = false;
            vpic.WriteEEPROM = false;
            vpic.WriteIDLocs = false;
            vpic.WriteConfigWords = false;

            if (cbxProgram.Checked == true)
            {
                vpic.WriteProgMem = true;
            }

            if (cbxEEPROM.Checked == true)
            {
                vpic.WriteEEPROM = true;
            }

            // bw_Read sets the memory flags again from the checkboxes on the worker thread before
            // reading.
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(bw_Read);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_ReadCompleted);
            bw.RunWorkerAsync(mfref);
            lblMessage.Text = "Reading...";
            tbxMain.Clear();
        }

        public void btnErase_Click(object sender, EventArgs e)
        {
            //run erase and alert when completed
            if(vpic != null)
            {
                DisableActionButtons();
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(bw_Erase);
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_EraseCompleted);
                // va is the same object as vpic, not a copy, so clearing its write flags changes
                // vpic itself.
                VirtualPIC va = vpic;
                va.WriteProgMem = false;
                va.WriteEEPROM = false;
                va.WriteIDLocs = false;
                va.WriteConfigWords = false;

                //When erasing the device, don't include config words since bad settings can lock-out device.
                //when writing, user must still specify whether to write config.
                if (mfref.cbxConfig.CheckState == CheckState.Checked)
                {
                    mfref.cbxConfig.CheckState = CheckState.Unchecked;
                }

                bw.RunWorkerAsync(va);
                lblMessage.Text = "Erasing...";
                tbxMain.Clear();
            }
        }

        private double ExtractMinimumBootVersion(VirtualPIC pic)
        {
            double Version;
            byte[] Temp = myUtils.IntToByteArray(vpic.BootSegs.GetNamedItem("MinimumBootVersion").Value);

            Version = (Temp[0]) / 100.0;
            //bootloader Version format is major minor, ex: 13 is 1.3 so below sets it properly (>1.0)
            if (Version >= 1.0)
                Version /= 10;
            Version += Temp[1];

            return Version;
        }

        private double ExtractMaximumBootVersion (VirtualPIC pic)
        {
            double Version;
            byte[] Temp = myUtils.IntToByteArray(vpic.BootSegs.GetNamedItem("MaximumBootVersion").Value);

            Version = (Temp[0])/100.0;
            //bootloader Version format is major minor, ex: 13 is 1.3 so below sets it properly (>1.0)
            if (Version >= 1.0)
                Version /= 10;
            Version += Temp[1];

            return Version;
        }


        /// <summary>
        /// In production-test mode, this write ends with a modal pass or fail window.
        /// </summary>
        public void btnWrite_Click(object sender, EventArgs e)
        {
            if (ProductionTest)
                ShowStatusAfterWrite = true;

            tsWriteDevice();
        }

        /// <summary>
        /// Starts an erase, write and verify on a new BackgroundWorker from the UI thread. Program
        /// and EEPROM flags come from the checkboxes, and the ID and config flags are cleared. It
        /// returns as soon as the worker starts, and the result arrives later through
        /// bw_WriteCompleted.
        /// </summary>
        public void tsWriteDevice()
        {
            if (vpic != null)
            {
                UIBlockingInvoke(
                    delegate
                    {
                        DisableActionButtons();
                        BackgroundWorker bw = new BackgroundWorker();
                        bw.DoWork += new DoWorkEventHandler(bw_Write);
                        bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_WriteCompleted);
                        VirtualPIC va = vpic;
                        va.WriteProgMem = false;
                        va.WriteEEPROM = false;
                        va.WriteIDLocs = false;
                        va.WriteConfigWords = false;

                        if (cbxProgram.Checked == true)
                        {
                            va.WriteProgMem = true;
                        }

                        if (cbxEEPROM.Checked == true)
                        {
                            va.WriteEEPROM = true;
                        }
                        bw.RunWorkerAsync(va);
                        lblMessage.Text = "Erasing, Writing, and Verifying...";
                    }
                    );
            }
        }

        public void btnReset_Click(object sender, EventArgs e)
        {
            tsRestartTarget();
        }

        /// <summary>
        /// Sends the bootloader reset on the UI thread with polling stopped. It then rebuilds the
        /// interfaces with a 2000 ms pause so the unit has time to restart before polling resumes.
        /// </summary>
        public void tsRestartTarget()
        {
            if (booti != null)
            {
                UIBlockingInvoke(
                    delegate 
                    {
                        lblMessage.Text = "";
                        if (booti == null)
                        {
                            return;
                        }

                        tsStopDeviceConnectionThread();
                        booti.ResetBootloader();
                        booti.DeviceDetected = false;
                        DeviceHasChanged(2000);
                        UpdateUI();
                        tsStartDeviceConnectionThread();

                }
                
                );
            }
        }

        public void btnEnterBootload_Click(object sender, EventArgs e)
        {
            tsEnterBootloadMode();
        }

        /// <summary>
        /// Asks the user-mode device for its mode and treats an unknown mode as standby. It refuses
        /// to switch on invert, or on line when BootFromLineModeSupported is zero. Otherwise it
        /// sends the enter-bootload command with the line-mode flag from the image, waits 100 ms
        /// and rebuilds the interfaces so the poll can find the unit in bootloader mode.
        /// </summary>
        public void tsEnterBootloadMode()
        {
            UIBlockingInvoke(
                delegate
                {
                    bool BootReturn = false;
                    tsStopDeviceConnectionThread();
                    lock (mySerialPort)
                    {
                        string mode = "";
                        if (useri.CheckMode(ref mode))
                        {
                        }
                        else
                        {
                            tsLogDebug("Unable to determine unit's mode.  Attempting to enter bootload anyway.");
                            mode = "standby";
                        }

                        if (mode == "invert")
                        {
                            if(CommandLineExecution == false)
                            {
                                MessageBox.Show("Firmware cannot be upgraded while unit is on battery mode.  Plug unit into AC and retry.");
                            }
                            tsStartDeviceConnectionThread();
                            return;
                        }

                        if (vpic.BootSegs.GetNamedItem("BootFromLineModeSupported").Value == 0 && mode == "line")
                        {
                            if(CommandLineExecution == false)
                            {
                                MessageBox.Show("Firmware cannot be upgraded while unit is in line mode.  Press on/off button and retry.");
                            }
                            tsStartDeviceConnectionThread();
                            return;
                        }

                        if (vpic != null && (vpic.BootSegs.GetNamedItem("BootFromLineModeSupported").Value != 0))
                            BootReturn = useri.EnterBootloadMode(true);
                        else
                            BootReturn = useri.EnterBootloadMode(false);

                        Thread.Sleep(100);

                        useri.DeviceDetected = false;
                        DeviceHasChanged();
                        UpdateUI();

                        tsStartDeviceConnectionThread();

                        if (BootReturn == true)
                        {
                            lblMessage.Text = "Sent enter bootload command.";
                        }
                        else
                        {
                            lblMessage.Text = "Error sending enter bootload command";
                        }
                    }
                }
                
                );
        }

        public bool tsReadRamByte(int Address, out byte RamByte)
        {
            // Returns false and leaves 0xFF when no user-mode device is connected.
            RamByte = 0xff;
            if (useri.DeviceDetected)
            {
                return useri.ReadRamByte(Address, ref RamByte);
            }

            return false;
        }

        public bool tsWriteRamByte(int Address, byte RamByte)
        {
            if (useri.DeviceDetected)
            {
                return useri.WriteRamByte(Address, RamByte);
            }

            return false;
        }


        /// <summary>
        /// Report 0x97 carries the address, formatted by FXD to four hex digits. Report 0xB4 then
        /// returns the page, whose hex text is reversed by ReverseHexStringOrder before being
        /// turned into bytes.
        /// </summary>
        public bool tsPageReadNvr(int Address, out byte[] NvrBytes)
        {
            NvrBytes = null;
            if (useri.DeviceDetected)
            {               
                if (useri.SetReport(0x97, myUtils.FXD(myUtils.Dec2Hex(Address), 4)) == false)
                {
                    return false;
                }

                string hexval;
                if (useri.GetReport(0xB4, out hexval) == false)
                {
                    return false;
                }
                NvrBytes = myUtils.HexStringToByteArray(myUtils.ReverseHexStringOrder(hexval));

                return true;
            }

            return false;
        }



        /// <summary>
        /// Talks to the bootloader directly, so polling must already be stopped; otherwise it
        /// throws. The request holds a zero byte, then the address's high and low bytes, so address
        /// 300 gives 00 01 2C. Only a response of 1 counts as success.
        /// </summary>
        public bool tsBootModeReadNVRByte(int Address, out byte NvrByte)
        {
            byte[] Data = new byte[1];
            byte[] EasyBootResponseData = new byte[1];

            NvrByte = 0xff;
            if (DevConnectionThreadEnabled)
            {
                throw new Exception("Device connection thread is still running when attempting to execute tsBootModeReadNVRByte().");
            }
            if (booti.DeviceDetected)
            {
                uint Response;
                byte[] DataIn = new byte[3]{ 0x00, (byte)(Address/256),(byte)Address};
                Response = booti.EasyBootCommand(BootloaderBase.BootCommands.READ_EEDATA, (byte)Data.Length, DataIn, null, ref EasyBootResponseData, false);
                if (Response == 0x01)
                {
                    NvrByte = EasyBootResponseData[0];
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Returns 0xFF and false when no user-mode device is connected.
        /// </summary>
        public bool tsReadNvrByte(int Address, out byte NvrByte)
        {
            NvrByte = 0xff;
            if (useri.DeviceDetected)
            {
                return useri.ReadNvrByte(Address, ref NvrByte);
            }
            else
                return false;
        }

        /// <summary>
        /// The address goes in report 0x97 as for page reads. The bytes then go in report 0xB4 as
        /// hex text reversed with ReverseHexStringOrder, the same step tsPageReadNvr applies to
        /// what it reads back.
        /// </summary>
        public bool tsPageWriteNvr(int Address, byte[] NvrBytes)
        {
            if (useri.DeviceDetected)
            {
                if (useri.SetReport(0x97, myUtils.FXD(myUtils.Dec2Hex(Address), 4)) == false)
                {
                    return false;
                }
                byte report_id = 0xb4;
                string data = myUtils.ReverseHexStringOrder(myUtils.ByteArrayToHexString(NvrBytes, null,""));

                if (useri.SetReport(report_id, data) == false)
                {
                    return false;
                }
                return true;
            }
            else
                return false;
        }

        public bool tsWriteNvrByte(int Address, byte NvrByte)
        {
            if (useri.DeviceDetected)
            {
                return useri.WriteNvrByte(Address, NvrByte);
            }
            else
                return false;
        }


        public bool tsPageWriteNVRWithVerify(int Address, byte [] NVRBytes)
        {
            bool verified = false;

            bool allbytes_passed = false;
            while(true)
            {
                if (verified == true)
                    break;
                verified = true;

                byte[] ReadDatum;
                if (tsPageWriteNvr(Address, NVRBytes))
                {
                    if (tsPageReadNvr(Address, out ReadDatum))
                    {
                        int i;
                        // Compares only the first four bytes read back, the size of the pages
                        // tsWriteNVRInVPIC sends.
                        for (i = 0; i < 4; i++)
                        {
                            if (NVRBytes[i] != ReadDatum[i])
                            {
                                verified = false;
                                break;
                            }
                        }

                        if (verified)
                        {
                            allbytes_passed = true;
                        }
                        break;
                    }
                }
            }
            return allbytes_passed;
        }

        /// <summary>
        /// Makes a single attempt. It returns true only when the write and the read-back both
        /// succeed and the byte matches.
        /// </summary>
        public bool tsWriteNVRByteWithVerify(int Address, byte NVRByte)
        {
            bool verified = false;

            byte ReadDatum;
            while (true)
            {
                if (verified == true)
                    return verified;

                if (tsWriteNvrByte(Address, NVRByte))
                {
                    if (tsReadNvrByte(Address, out ReadDatum))
                    {
                        if (NVRByte == ReadDatum)
                        {
                            verified = true;
                        }
                        else
                        {
                            verified = false;
                        }
                    }
                    else
                    {
                        verified = false;
                    }
                }
                else
                {
                    verified = false;
                }
                return verified;
            }
        }

        public bool tsWritePassword()
        {
            if (useri.DeviceDetected)
            {
                return useri.WritePassword();
            }
            else
                return false;
        }

        /// <summary>
        /// Sends value as hex text. tsGetReport parses the reply back to a number and gives -1 when
        /// the read fails.
        /// </summary>
        public bool tsSetReport(byte ReportID, int value)
        {
            return useri.SetReport(ReportID, myUtils.Dec2Hex(value));
        }

        public bool tsGetReport(byte ReportID, out int value)
        {
            bool ReturnBool;
            string Data;
            ReturnBool = useri.GetReport(ReportID, out Data);
            if (ReturnBool == true)
            {
                value = myUtils.Hex2Dec(Data);
            }
            else
                value = -1;

            return ReturnBool;
        }

        public bool tsSetReportHex(byte ReportID, string value)
        {
            return useri.SetReport(ReportID, value);
        }

        /// <summary>
        /// Gives the text -1 when the read fails.
        /// </summary>
        public bool tsGetReportHex(byte ReportID, out string value)
        {
            bool ReturnBool;
            string Data;
            ReturnBool = useri.GetReport(ReportID, out Data);
            if (ReturnBool == true)
            {
                value = Data;
            }
            else
                value = "-1";

            return ReturnBool;
        }

        /// <summary>
        /// Writes the report, then reads the same report back. Writing 10, for example, succeeds
        /// only if the read returns 10.
        /// </summary>
        public bool tsSetReportWithVerify(byte ReportID, int value)
        {
            if (tsSetReport(ReportID, value) == false)
            {
                return false;
            }

            int DevValue;
            if (tsGetReport(ReportID, out DevValue) == false)
            {
                return false;
            }
            else if (DevValue != value)
            {
                return false;
            }
            else
                return true;
        }

        public void btnConnectToSlave_Click(object sender, EventArgs e)
        {
            int address = 0x00;
            bool AddressTest = false;
            string InputAddress = myUtils.InputBox("Enter Slave index number to connect to.", "", "");
            // Blank input cancels, and text that StringToInt cannot parse shows an error without
            // sending anything.
            if (InputAddress == "")
                return;

            address = myUtils.StringToInt(InputAddress, out AddressTest);
            if (AddressTest == true)
            {
                tsConnectToSlave(address);
                lblMessage.Text = "Sent Connect To Slave command.";
            }
            else
            {
                lblMessage.Text = "Error sending Connect To Slave command.";
            }
        }

        /// <summary>
        /// Runs on the UI thread with polling stopped and the port locked. It finds the user-mode
        /// device, sends the passthrough command, records the slave index for the status label and
        /// rebuilds the interfaces. C# locks can be re-entered, so DeviceHasChanged's own lock on
        /// mySerialPort does not block here.
        /// </summary>
        public bool tsConnectToSlave(int SlaveAddress)
        {
            bool ReturnBool = false;
            UIBlockingInvoke(delegate
            {
                tsStopDeviceConnectionThread();
                lock (mySerialPort)
                {
                    useri.FindDevice();
                    PassthroughSlaveNumber = SlaveAddress.ToString();
                    ReturnBool = useri.PassThroughToSlave(SlaveAddress);
                    Thread.Sleep(100);
                    useri.DeviceDetected = false;
                    DeviceHasChanged();
                    UpdateUI();

                    tsStartDeviceConnectionThread();
                }
            });
            // ReturnBool is filled inside the delegate, which UIBlockingInvoke waits for before
            // this line runs.
            return ReturnBool;
        }






        /// <summary>
        /// Applies a named UI change from a string command: the cursor, pgb1's properties, a
        /// progress step, or the tbxHIDs text. Unknown actions do nothing. Numbers that do not
        /// parse fall back to 0, or to 100 for Maximum. Exceptions, such as a Value outside the
        /// bar's range, go only to debug output.
        /// </summary>
        public void AccessForm(string action, string formText, Color textColor)
        {
            try
            {
                int Value = 0;

                switch (action)
                {
                    case "cursor":
                        switch (formText)
                        {
                            case "default":
                                this.Cursor = Cursors.Default;
                                break;
                            case "wait":
                                this.Cursor = Cursors.WaitCursor;
                                break;
                        }
                        break;
                    case "pgb1.Visible":
                        if (formText == "True")
                            pgb1.Visible = true;
                        else
                            pgb1.Visible = false;
                        break;
                    case "pgb1.Minimum":
                        if (int.TryParse(formText, out Value))
                            pgb1.Minimum = Convert.ToInt32(formText);
                        else pgb1.Minimum = 0;
                        break;
                    case "pgb1.Maximum":
                        if (int.TryParse(formText, out Value))
                            pgb1.Maximum = Convert.ToInt32(formText);
                        else
                            pgb1.Maximum = 100;
                        break;
                    case "pgb1.Value":
                        if (int.TryParse(formText, out Value))
                            pgb1.Value = Convert.ToInt32(formText);
                        else
                            pgb1.Value = 0;
                        break;
                    case "pgb1.Step":
                        if (int.TryParse(formText, out Value))
                            pgb1.Step = Convert.ToInt32(formText);
                        else
                            pgb1.Step = 0;
                        break;
                    case "pgb1.PerformStep":
                        pgb1.PerformStep();
                        break;
                    case "tbxHIDs":
                        tbxHIDs.AppendText(formText);
                        break;
                    case "tbxHIDsClear":
                        tbxHIDs.Clear();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.Write(e.ToString());
            }
        }

        /// <summary>
        /// Checks the two detection flags every 100 ms for timeout/100 rounds and returns true as
        /// soon as either mode is detected. For example, 2500 gives 25 checks, about 2.5 s. A
        /// timeout under 100 skips the loop and checks once.
        /// </summary>
        public bool tsWaitTilDeviceFound(int timeout)
        {
            int i;
            for (i = 0; i < (timeout / 100); i++)
            {
                if (booti.DeviceDetected == false && useri.DeviceDetected == false)
                {
                    System.Threading.Thread.Sleep(100);
                }
                else
                {
                    break;
                }
            }
            if (booti.DeviceDetected == false && useri.DeviceDetected == false)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// After a device is found, waits ConfirmConnectionTime rounded down to whole 100 ms steps
        /// and checks again, so a device lost in that window gives false.
        /// </summary>
        public bool tsWaitTilDeviceFound(int timeout, int ConfirmConnectionTime)
        {
            if (tsWaitTilDeviceFound(timeout) == false)
            {
                return false;
            }

            int i;
            for (i = 0; i < (ConfirmConnectionTime / 100); i++)
            {
                 System.Threading.Thread.Sleep(100);
            }

            if (booti.DeviceDetected == false && useri.DeviceDetected == false)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Off the UI thread it posts AccessForm with BeginInvoke and returns without waiting; on
        /// the UI thread it runs AccessForm at once.
        /// </summary>
        internal void AccessFormMarshal(string action, string formText, Color textColor)
        {
            if (mfref.pgb1.InvokeRequired)
            {
                AccessFormMarshalDelegate d = new AccessFormMarshalDelegate(mfref.AccessForm);
                object[] textObj = new object[] { action, formText, textColor };
                mfref.BeginInvoke(d, textObj);
            }
            else
            {
                AccessForm(action, formText, textColor);
            }
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            this.SuspendLayout();
            // Force the form to update now
            this.Update();
        }

        /// <summary>
        /// CheckedChanged fires for both the newly checked button and the one being cleared. Acting
        /// only when checked keeps a switch from rebuilding the interfaces twice.
        /// </summary>
        public void radioRs232_CheckedChanged(object sender, EventArgs e)
        {
            if (radioRs232.Checked)
            {
                txtComPort.Visible = true;
                lblComPort.Visible = true;
                DeviceHasChanged();
            }
        }

        public void radioUSB_CheckedChanged(object sender, EventArgs e)
        {
            if (radioUSB.Checked)
            {
                txtComPort.Visible = false;
                lblComPort.Visible = false;
                DeviceHasChanged();
            }
        }


        /// <summary>
        /// Edits vpic's boot settings in SaveHexDialog, then refreshes the labels and the transport
        /// radios, which may rebuild the interfaces.
        /// </summary>
        public void btnSettings_Click(object sender, EventArgs e)
        {
            if(vpic == null)
            {
                lblMessage.Text = "No hex file loaded.  Settings not available.";
                return;
            }

            SaveHexDialog shd = new SaveHexDialog(vpic);
            shd.ShowDialog();

            if (shd.Result != DialogResult.OK)
            {
                lblMessage.Text = "Settings not saved.";
                return;
            }
            //sets up vpic with configuration info from these components
            shd.SaveBootInfoToVPic();
            shd.Close();

            lblMessage.Text = "Settings saved.";

            UpdateUI();
            UpdateButtons();
        }

        public void btnClearNVR_Click(object sender, EventArgs e)
        {
            if (( vpic == null))
            {
                lblMessage.Text = "Error: Load hex file first.";
            }
            else
            {
                tbxMain.Clear();
                // The interpreter is made without a file because only its ClearNVR step on vpic is
                // used.
                hexint = new HexInterpreter(null);
                hexint.ClearNVR(vpic);
                lblMessage.Text = "NVR Cleared";
                tbxMain.AppendText(vpic.ToString());
            }
        }

        /// <summary>
        /// Ticking the box forces RS232. Either way the interfaces are rebuilt so the passthrough
        /// baud rate and timeouts are applied or dropped.
        /// </summary>
        public void cbxSNMPCardRS232Passthrough_CheckedChanged(object sender, EventArgs e)
        {
            if (cbxSNMPCardRS232Passthrough.Checked)
            {
                radioRs232.Checked = true;
            }
            DeviceHasChanged();

        }

        /// <summary>
        /// Frees the COM port by stopping polling, clearing the RS232 radio and disposing both
        /// interfaces. It then runs the terminal form modally with -autologin and -exitafterlogin
        /// on the same COM number.
        /// </summary>
        public void btnConnectToSNMP_Click(object sender, EventArgs e)
        {
            UIBlockingInvoke(delegate
                {
                    tsStopDeviceConnectionThread();
                    radioRs232.Checked = false;
                    DisableActionButtons();
                    System.Threading.Thread.Sleep(1000);

                    lock (mySerialPort)
                    {
                        useri.Dispose();
                        booti.Dispose();
                    }

                    string[] param = {"-autologin", "-exitafterlogin"};
                    CommandLine.Utility.Arguments PassThruArgs = new CommandLine.Utility.Arguments(param);
                    Termie.frmTerminal form2 = new Termie.frmTerminal(PassThruArgs);
                    Termie.TermSettings.Port.PortName = "COM" + txtComPort.Text;
                    form2.ShowDialog(this);

                    // A process exit code of 0 after the terminal closes is taken as a successful
                    // login and turns passthrough on; RS232 is then selected and polling resumes.
                    if (Environment.ExitCode == 0)
                    {
                        //success
                        cbxSNMPCardRS232Passthrough.Checked = true;
                    }
                    else
                    {
                        cbxSNMPCardRS232Passthrough.Checked = false;
                    }
                    radioRs232.Checked = true;

                    DeviceHasChanged();
                    ReEnableActionButtons();
                    tsStartDeviceConnectionThread();
                });
        }

        public void btnAutoWrite_Click(object sender, EventArgs e)
        {
            // File.Delete does nothing when the log does not exist, so the first run needs no
            // check.
            System.IO.File.Delete(logpath);

            // Recompiles an external script whose file time changed, then runs the script's
            // btnSingleClick on a background worker.
            if (UseSCPFile)
            {
                if (Script != null)
                {
                    // if time has changed, force a recompile.  Only if using external script
                    if (!UseInternalScript)
                    {
                        FileInfo fi = new FileInfo(ScriptFilePath);
                        if (ScriptLastWrite != fi.LastWriteTimeUtc)
                        {
                            LoadScript(ScriptFilePath);
                        }
                    }
                    btnAutoWrite.Enabled = false;

                    BackgroundWorker bw = new BackgroundWorker();
                    bw.DoWork += delegate(object s, DoWorkEventArgs events)
                    {
                        // In debug mode exceptions are not caught here; a BackgroundWorker hands
                        // them to the completion handler in e.Error.
                        if (DebugMode)
                        {
                            Script.btnSingleClick();
                        }
                        else
                        {
                            try
                            {
                                Script.btnSingleClick();
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Exception while running script: " + ex.Message);
                            }
                        }
                    };

                    // SingleClickCompletedEvent re-enables the button only when no script is
                    // loaded; otherwise the script's SingleClickCompleted decides.
                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SingleClickCompletedEvent);
                    bw.RunWorkerAsync();
                }
                else
                {
                    MessageBox.Show("Script not compiled.  Check script for errors.");
                }
            }
        }

        public void cbxXmlDesc_SelectedIndexChanged(object sender, EventArgs e)
        {
            // While a script is loaded, combo selection changes are handled by the script alone.
            if(Script != null)
            {
                Script.eventCbxXmlDesc_SelectedIndexChanged(sender, e);
                return;
            }
        }

        /// <summary>
        /// Reads a control's text on the UI thread and waits for it, so worker threads and scripts
        /// can read controls.
        /// </summary>
        public string GetText(Control control)
        {
            string RetValue = "";
            UIBlockingInvoke(
                delegate
                {
                    RetValue = control.Text;
                }
                );
            return RetValue;
        }


        public void SetText(Control control, string text)
        {
            UIBlockingInvoke(
                delegate
                {
                    control.Text = text;
                }
                );
        }


        /// <summary>
        /// Off the UI thread this posts ivk and returns before it runs; on the UI thread it runs
        /// ivk at once.
        /// </summary>
        public void UI(MethodInvoker ivk)
        {
            if (this.InvokeRequired)
                this.BeginInvoke(ivk);
            else
                ivk.Invoke();
        }

        /// <summary>
        /// Wait for GUI to complete the delegate.  This can freeze the UI if the code blocks.
        /// </summary>
        /// <param name="ivk"></param>
        public void UIBlockingInvoke(MethodInvoker ivk)
        {
            bool UIComplete;
            ManualResetEvent UIAsyncComplete = new ManualResetEvent(false);

            MethodInvoker action = delegate
            {
                // The finally block sets the event even when ivk throws, so the waiting thread is
                // released.
                try
                {
                    ivk();
                }
                finally
                {
                    UIAsyncComplete.Set();
                }
            };

            UIAsyncComplete.Reset();  //do this before using any wait handles
            if (this.InvokeRequired == true)
            {
                this.BeginInvoke(action);
  
                // Waits in 500 ms slices rather than forever, so once AppRunning turns false at
                // form close the caller stops waiting even if the UI never runs the delegate.
                while(AppRunning)
                {
                    UIComplete = UIAsyncComplete.WaitOne(500, false);
                    if (UIComplete)
                    {
                        break;
                    }
                }
            }
            else  //can happen in closed event
            {
                // On the UI thread the delegate runs directly. Posting it and waiting would block
                // the very thread that has to run it.
                ivk();      
            }

        }

        /// <summary>
        /// Acts only when display is true: it moves to the UI thread through the synchronous Invoke
        /// and shows OptionPage1 modally.
        /// </summary>
        public void Option1Show(bool display)
        {
            MethodInvoker action = null;
            if (display)
            {
                if (this.InvokeRequired == true)
                {
                    action = delegate { Option1Show(true); };

                    this.Invoke(action);

                    return;
                }

                OptionPage1 op = new OptionPage1();

                op.ShowDialog();
            }
        }

        public void btnNVROptions_Click(object sender, EventArgs e)
        {
            Option1Show(true);
        }

        /// <summary>
        /// Builds the startup folder, the first eight characters of SKUnumber and .opt, so SKU
        /// 12345678 gives 12345678.opt there. Returns an empty string when no SKU is known.
        /// </summary>
        public string GetNvrOptionsFileName()
        {
            string fileName = string.Empty;
            if (SKUnumber != null && SKUnumber.Length > 0)
            {
                fileName = Application.StartupPath + "\\" + SKUnumber.Substring(0, 8) + ".opt";
            }

            return fileName;
        }

 
        /// <summary>
        /// Each change rebuilds the interfaces, with a 100 ms pause, and saves the COM number back
        /// to the INI file.
        /// </summary>
        public void txtComPort_TextChanged(object sender, EventArgs e)
        {
            DeviceHasChanged();
            ini.IniWriteValue("SUITESETTINGS", "COMPORT", txtComPort.Text);
        }

        /// <summary>
        /// With a script loaded, the script's SingleClickCompleted decides what happens next,
        /// including re-enabling the button.
        /// </summary>
        public void SingleClickCompletedEvent(object sender, RunWorkerCompletedEventArgs e)
        {
            if (Script != null)
            {
                Script.SingleClickCompleted();
            }
            else
            {
                btnAutoWrite.Enabled = true;
            }
        }

        /// <summary>
        /// Works only in debug mode. It compiles the current file, opens the editor on it, and
        /// reloads the file after the editor closes, which also runs the script's Initialize again.
        /// </summary>
        public void btnEditScript_Click(object sender, EventArgs e)
        {
            if (DebugMode)
            {
                Scripting.ScriptEngine Compiler = new Scripting.ScriptEngine(Application.ExecutablePath);
                StreamReader sr = new StreamReader(ScriptFilePath);
                Compiler.ScriptSource = sr.ReadToEnd();
                sr.Close();

                CompilerResults Compile;
                Script = Compiler.CompileScript(out Compile);

                Scripting.frmScript fs = new Scripting.frmScript(Compiler, ScriptFilePath);
                fs.ShowDialog();

                LoadScript(ScriptFilePath);
            }
        }


        /// <summary>
        /// Internal mode builds the built-in ScriptEngine and ignores filename. Otherwise it
        /// records the file's UTC write time, reads the file and compiles it. On success the script
        /// receives this form through Initialize; on failure Script is cleared, the error count is
        /// shown, and in debug mode the editor opens.
        /// </summary>
        public void LoadScript(string filename)
        {
            if (UseInternalScript)
            {
                Script = new ScriptEngine();
                Script.Initialize(this);
            }
            else
            {
                Scripting.ScriptEngine Compiler = new Scripting.ScriptEngine(Application.ExecutablePath);
                ScriptFilePath = filename;

                // record write time so we can reload script if it changes
                FileInfo fi = new FileInfo(ScriptFilePath);
                ScriptLastWrite = fi.LastWriteTimeUtc;

                StreamReader sr = new StreamReader(ScriptFilePath);
                Compiler.ScriptSource = sr.ReadToEnd();
                sr.Close();

                CompilerResults Compile;
                Script = Compiler.CompileScript(out Compile);
                if (Script != null)
                {
                    Script.Initialize(this);
                }
                else
                {
                    MessageBox.Show("Script contains " + Compile.Errors.Count + " error(s).");
                    Script = null;
                    if (DebugMode)
                    {
                        Scripting.frmScript fs = new Scripting.frmScript(Compiler, ScriptFilePath);
                        fs.ShowDialog();
                        // A script saved in the editor is loaded again.
                        if (new FileInfo(ScriptFilePath).LastWriteTimeUtc != ScriptLastWrite)
                            LoadScript(ScriptFilePath);
                    }

                }
            }
        }

        /// <summary>
        /// Any exception, such as one raised for an unknown service name, reports the service as
        /// not running.
        /// </summary>
        public bool CheckIfServiceRunning(string ServiceName)
        {
            bool ServiceRunning = false;

            try
            {
                ServiceController ctl = new ServiceController(ServiceName);
                if ((ctl != null) && (ctl.Status == ServiceControllerStatus.Running))
                {
                    ServiceRunning = true;
                }
            }
            catch (Exception)
            {
            }

            return ServiceRunning;
        }

        /// <summary>
        /// Stops the service and waits up to Timeout for the Stopped state. An already stopped
        /// service returns true at once, and any exception, including the wait timing out, gives
        /// false.
        /// </summary>
        public bool StopService(string ServiceName, TimeSpan Timeout)
        {
            try
            {
                ServiceController ctl = new ServiceController(ServiceName);
                if ((ctl != null) && (ctl.Status != ServiceControllerStatus.Stopped))
                {
                    ctl.Stop();
                    ctl.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts the service and waits up to Timeout for the Running state. An already running
        /// service returns true at once, and any exception, including a timed-out wait, gives
        /// false.
        /// </summary>
        public bool StartService(string ServiceName, TimeSpan Timeout)
        {
            try
            {
                ServiceController ctl = new ServiceController(ServiceName);
                if ((ctl != null) && (ctl.Status != ServiceControllerStatus.Running))
                {
                    ctl.Start();
                    ctl.WaitForStatus(ServiceControllerStatus.Running, Timeout);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears the debug list and deletes the log file, both on the UI thread.
        /// </summary>
        public void tsClearDebug()
        {
            MethodInvoker action = delegate
            {
                lstDebug.Items.Clear ();
                File.Delete (logpath);
            };

            UIBlockingInvoke(action);
        }

        /// <summary>
        /// Adds the line to the list, scrolls so the newest entry sits at the bottom, and appends
        /// it to the log file, opening and closing the file each time. With 17 rows visible and 30
        /// items, TopIndex becomes 13.
        /// </summary>
        public void tsLogDebug(string logdata)
        {
            MethodInvoker action = delegate
             {
                 lstDebug.Items.Add(logdata);
                 int visibleItems = lstDebug.Height / lstDebug.ItemHeight;
                 lstDebug.TopIndex = lstDebug.Items.Count - visibleItems;

                 StreamWriter file = new StreamWriter(logpath, true);
                 file.WriteLine(logdata);
                 file.Close ();
             };

            UIBlockingInvoke(action);
        }

        public string tsInputBox (string prompt, string title, string defaultValue)
        {
            // The default dialog size is 404 by 153.
            return tsInputBox(prompt, title, defaultValue, 404, 153);
        }

        /// <summary>
        /// A null width or height keeps the dialog's own size. The method returns the dialog's
        /// InputResponse after the user closes it.
        /// </summary>
        public string tsInputBox(string prompt, string title, string defaultValue, int? Width, int? Height)
        {
            InputBoxDialog ibd = new InputBoxDialog();
            ibd.FormPrompt = prompt;
            ibd.FormCaption = title;
            ibd.DefaultValue = defaultValue;
            if (Width != null)
                ibd.Width = Width.Value;
            if (Height != null)
                ibd.Height = Height.Value;

            ibd.ShowDialog();

            string resp = ibd.InputResponse;

            ibd.Close();

            return resp;
        }

        /// <summary>
        /// Appends "Error code: N text" to ProgramExitMessage, separating entries with CRLF and a
        /// tab, so codes 3 then 4 give "Error code: 3 A", a break, then "Error code: 4 B". It logs
        /// the text and, in unattended runs, ends the process with ErrorCode as the exit code.
        /// </summary>
        public void ProgramExitWithLog(string logtext, int ErrorCode)
        {
            if (ProgramExitMessage != "")
                ProgramExitMessage += "\r\n\t";
            ProgramExitMessage += "Error code: " + ErrorCode + " " + logtext ;
            tsLogDebug(logtext);

            if(CommandLineExecution == true)
                Environment.Exit(ErrorCode);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out the form: it builds every control and wires the click, check and text handlers.
        /// It starts timer1 enabled at a 300 ms interval and hooks Load, Shown and FormClosing.
        /// radioUSB starts checked, both memory checkboxes start ticked, and the window has a fixed
        /// size.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.cbxIDLocs = new System.Windows.Forms.CheckBox();
            this.cbxConfig = new System.Windows.Forms.CheckBox();
            this.btnErase = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.tbxMain = new System.Windows.Forms.TextBox();
            this.lblMessage = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnOpenNVRFile = new System.Windows.Forms.Button();
            this.btnSaveNVRFile = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.btnConnectToSlave = new System.Windows.Forms.Button();
            this.btnSettings = new System.Windows.Forms.Button();
            this.tbxHIDs = new System.Windows.Forms.TextBox();
            this.cbxSNMPCardRS232Passthrough = new System.Windows.Forms.CheckBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.radioUSB = new System.Windows.Forms.RadioButton();
            this.radioRs232 = new System.Windows.Forms.RadioButton();
            this.pgb1 = new System.Windows.Forms.ProgressBar();
            this.lblHexFile = new System.Windows.Forms.Label();
            this.lblBootloaderVersion = new System.Windows.Forms.Label();
            this.lblNvrId = new System.Windows.Forms.Label();
            this.lblConnectionStatus = new System.Windows.Forms.Label();
            this.cbxXmlDesc = new System.Windows.Forms.ComboBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnConnectToSNMP = new System.Windows.Forms.Button();
            this.btnNVROptions = new System.Windows.Forms.Button();
            this.btnSaveHEX = new System.Windows.Forms.Button();
            this.btnEnterBootload = new System.Windows.Forms.Button();
            this.btnOpenHEX = new System.Windows.Forms.Button();
            this.btnRead = new System.Windows.Forms.Button();
            this.btnWrite = new System.Windows.Forms.Button();
            this.btnReset = new System.Windows.Forms.Button();
            this.txtComPort = new System.Windows.Forms.TextBox();
            this.lblComPort = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.btnEditScript = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lblInstructions = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.btnAutoWrite = new System.Windows.Forms.Button();
            this.cbxEEPROM = new System.Windows.Forms.CheckBox();
            this.cbxProgram = new System.Windows.Forms.CheckBox();
            this.lstDebug = new System.Windows.Forms.ListBox();
            this.groupBox1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.SuspendLayout();
            // 
            // cbxIDLocs
            // 
            this.cbxIDLocs.AutoSize = true;
            this.cbxIDLocs.Location = new System.Drawing.Point(6, 65);
            this.cbxIDLocs.Name = "cbxIDLocs";
            this.cbxIDLocs.Size = new System.Drawing.Size(37, 17);
            this.cbxIDLocs.TabIndex = 8;
            this.cbxIDLocs.Text = "ID";
            this.cbxIDLocs.UseVisualStyleBackColor = true;
            // 
            // cbxConfig
            // 
            this.cbxConfig.AutoSize = true;
            this.cbxConfig.Location = new System.Drawing.Point(6, 88);
            this.cbxConfig.Name = "cbxConfig";
            this.cbxConfig.Size = new System.Drawing.Size(56, 17);
            this.cbxConfig.TabIndex = 9;
            this.cbxConfig.Text = "Config";
            this.cbxConfig.UseVisualStyleBackColor = true;
            // 
            // btnErase
            // 
            this.btnErase.Enabled = false;
            this.btnErase.Location = new System.Drawing.Point(673, 218);
            this.btnErase.Name = "btnErase";
            this.btnErase.Size = new System.Drawing.Size(75, 23);
            this.btnErase.TabIndex = 35;
            this.btnErase.Text = "Erase";
            this.btnErase.UseVisualStyleBackColor = true;
            this.btnErase.Click += new System.EventHandler(this.btnErase_Click);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 300;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // tbxMain
            // 
            this.tbxMain.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.tbxMain.Font = new System.Drawing.Font("Lucida Console", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbxMain.Location = new System.Drawing.Point(639, 25);
            this.tbxMain.Multiline = true;
            this.tbxMain.Name = "tbxMain";
            this.tbxMain.ReadOnly = true;
            this.tbxMain.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbxMain.Size = new System.Drawing.Size(22, 45);
            this.tbxMain.TabIndex = 38;
            this.tbxMain.WordWrap = false;
            // 
            // lblMessage
            // 
            this.lblMessage.ForeColor = System.Drawing.SystemColors.ControlText;
            this.lblMessage.Location = new System.Drawing.Point(0, 255);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(244, 26);
            this.lblMessage.TabIndex = 48;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cbxConfig);
            this.groupBox1.Controls.Add(this.cbxIDLocs);
            this.groupBox1.Location = new System.Drawing.Point(435, 306);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(133, 167);
            this.groupBox1.TabIndex = 42;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Include in Write";
            // 
            // btnOpenNVRFile
            // 
            this.btnOpenNVRFile.Enabled = false;
            this.btnOpenNVRFile.Location = new System.Drawing.Point(435, 141);
            this.btnOpenNVRFile.Name = "btnOpenNVRFile";
            this.btnOpenNVRFile.Size = new System.Drawing.Size(75, 23);
            this.btnOpenNVRFile.TabIndex = 31;
            this.btnOpenNVRFile.Text = "Open NVR file";
            this.toolTip1.SetToolTip(this.btnOpenNVRFile, "This will not overwrite the program memory.");
            this.btnOpenNVRFile.UseVisualStyleBackColor = true;
            this.btnOpenNVRFile.Click += new System.EventHandler(this.btnOpenNVRFile_Click);
            // 
            // btnSaveNVRFile
            // 
            this.btnSaveNVRFile.Enabled = false;
            this.btnSaveNVRFile.Location = new System.Drawing.Point(435, 170);
            this.btnSaveNVRFile.Name = "btnSaveNVRFile";
            this.btnSaveNVRFile.Size = new System.Drawing.Size(75, 23);
            this.btnSaveNVRFile.TabIndex = 31;
            this.btnSaveNVRFile.Text = "Save NVR file";
            this.btnSaveNVRFile.UseVisualStyleBackColor = true;
            this.btnSaveNVRFile.Click += new System.EventHandler(this.btnSaveNVRFile_Click);
            // 
            // toolTip1
            // 
            this.toolTip1.AutomaticDelay = 200;
            this.toolTip1.AutoPopDelay = 5000;
            this.toolTip1.InitialDelay = 200;
            this.toolTip1.ReshowDelay = 40;
            // 
            // btnConnectToSlave
            // 
            this.btnConnectToSlave.Enabled = false;
            this.btnConnectToSlave.Location = new System.Drawing.Point(440, 235);
            this.btnConnectToSlave.Name = "btnConnectToSlave";
            this.btnConnectToSlave.Size = new System.Drawing.Size(116, 22);
            this.btnConnectToSlave.TabIndex = 78;
            this.btnConnectToSlave.Text = "ConnectToSlave";
            this.btnConnectToSlave.UseVisualStyleBackColor = true;
            this.btnConnectToSlave.Visible = false;
            this.btnConnectToSlave.Click += new System.EventHandler(this.btnConnectToSlave_Click);
            // 
            // btnSettings
            // 
            this.btnSettings.Enabled = false;
            this.btnSettings.Location = new System.Drawing.Point(435, 199);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new System.Drawing.Size(75, 23);
            this.btnSettings.TabIndex = 79;
            this.btnSettings.Text = "Settings";
            this.btnSettings.UseVisualStyleBackColor = true;
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);
            // 
            // tbxHIDs
            // 
            this.tbxHIDs.Location = new System.Drawing.Point(621, 255);
            this.tbxHIDs.Multiline = true;
            this.tbxHIDs.Name = "tbxHIDs";
            this.tbxHIDs.Size = new System.Drawing.Size(203, 107);
            this.tbxHIDs.TabIndex = 72;
            // 
            // cbxSNMPCardRS232Passthrough
            // 
            this.cbxSNMPCardRS232Passthrough.AutoSize = true;
            this.cbxSNMPCardRS232Passthrough.Location = new System.Drawing.Point(435, 118);
            this.cbxSNMPCardRS232Passthrough.Name = "cbxSNMPCardRS232Passthrough";
            this.cbxSNMPCardRS232Passthrough.Size = new System.Drawing.Size(80, 17);
            this.cbxSNMPCardRS232Passthrough.TabIndex = 88;
            this.cbxSNMPCardRS232Passthrough.Text = "checkBox1";
            this.cbxSNMPCardRS232Passthrough.UseVisualStyleBackColor = true;
            this.cbxSNMPCardRS232Passthrough.CheckedChanged += new System.EventHandler(this.cbxSNMPCardRS232Passthrough_CheckedChanged);
            // 
            // tabControl1
            // 
            this.tabControl1.Alignment = System.Windows.Forms.TabAlignment.Bottom;
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tabControl1.Location = new System.Drawing.Point(-3, 0);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.Padding = new System.Drawing.Point(1, 1);
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(397, 330);
            this.tabControl1.TabIndex = 89;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.radioUSB);
            this.tabPage1.Controls.Add(this.radioRs232);
            this.tabPage1.Controls.Add(this.pgb1);
            this.tabPage1.Controls.Add(this.lblHexFile);
            this.tabPage1.Controls.Add(this.lblBootloaderVersion);
            this.tabPage1.Controls.Add(this.lblNvrId);
            this.tabPage1.Controls.Add(this.lblConnectionStatus);
            this.tabPage1.Controls.Add(this.cbxXmlDesc);
            this.tabPage1.Controls.Add(this.panel1);
            this.tabPage1.Controls.Add(this.txtComPort);
            this.tabPage1.Controls.Add(this.lblComPort);
            this.tabPage1.Location = new System.Drawing.Point(4, 4);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(389, 306);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Full";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // radioUSB
            // 
            this.radioUSB.AutoSize = true;
            this.radioUSB.Checked = true;
            this.radioUSB.Location = new System.Drawing.Point(177, 278);
            this.radioUSB.Name = "radioUSB";
            this.radioUSB.Size = new System.Drawing.Size(47, 17);
            this.radioUSB.TabIndex = 99;
            this.radioUSB.TabStop = true;
            this.radioUSB.Text = "USB";
            this.radioUSB.UseVisualStyleBackColor = true;
            this.radioUSB.Visible = false;
            this.radioUSB.CheckedChanged += new System.EventHandler(this.radioUSB_CheckedChanged);
            // 
            // radioRs232
            // 
            this.radioRs232.AutoSize = true;
            this.radioRs232.Location = new System.Drawing.Point(113, 278);
            this.radioRs232.Name = "radioRs232";
            this.radioRs232.Size = new System.Drawing.Size(58, 17);
            this.radioRs232.TabIndex = 98;
            this.radioRs232.Text = "RS232";
            this.radioRs232.UseVisualStyleBackColor = true;
            this.radioRs232.Visible = false;
            this.radioRs232.CheckedChanged += new System.EventHandler(this.radioRs232_CheckedChanged);
            // 
            // pgb1
            // 
            this.pgb1.Location = new System.Drawing.Point(3, 241);
            this.pgb1.Name = "pgb1";
            this.pgb1.Size = new System.Drawing.Size(235, 11);
            this.pgb1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pgb1.TabIndex = 97;
            this.pgb1.Visible = false;
            // 
            // lblHexFile
            // 
            this.lblHexFile.AutoSize = true;
            this.lblHexFile.Location = new System.Drawing.Point(6, 47);
            this.lblHexFile.Name = "lblHexFile";
            this.lblHexFile.Size = new System.Drawing.Size(71, 13);
            this.lblHexFile.TabIndex = 96;
            this.lblHexFile.Text = "HexFile name";
            // 
            // lblBootloaderVersion
            // 
            this.lblBootloaderVersion.AutoSize = true;
            this.lblBootloaderVersion.Location = new System.Drawing.Point(6, 34);
            this.lblBootloaderVersion.Name = "lblBootloaderVersion";
            this.lblBootloaderVersion.Size = new System.Drawing.Size(93, 13);
            this.lblBootloaderVersion.TabIndex = 95;
            this.lblBootloaderVersion.Text = "BootloaderVersion";
            // 
            // lblNvrId
            // 
            this.lblNvrId.AutoSize = true;
            this.lblNvrId.Location = new System.Drawing.Point(6, 21);
            this.lblNvrId.Name = "lblNvrId";
            this.lblNvrId.Size = new System.Drawing.Size(41, 13);
            this.lblNvrId.TabIndex = 94;
            this.lblNvrId.Text = "NVRID";
            // 
            // lblConnectionStatus
            // 
            this.lblConnectionStatus.Location = new System.Drawing.Point(6, 5);
            this.lblConnectionStatus.Name = "lblConnectionStatus";
            this.lblConnectionStatus.Size = new System.Drawing.Size(244, 17);
            this.lblConnectionStatus.TabIndex = 88;
            this.lblConnectionStatus.Text = "No Device detected";
            // 
            // cbxXmlDesc
            // 
            this.cbxXmlDesc.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxXmlDesc.FormattingEnabled = true;
            this.cbxXmlDesc.Location = new System.Drawing.Point(2, 63);
            this.cbxXmlDesc.Name = "cbxXmlDesc";
            this.cbxXmlDesc.Size = new System.Drawing.Size(212, 21);
            this.cbxXmlDesc.TabIndex = 93;
            this.cbxXmlDesc.Visible = false;
            this.cbxXmlDesc.SelectedIndexChanged += new System.EventHandler(this.cbxXmlDesc_SelectedIndexChanged);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnConnectToSNMP);
            this.panel1.Controls.Add(this.btnNVROptions);
            this.panel1.Controls.Add(this.btnSaveHEX);
            this.panel1.Controls.Add(this.btnEnterBootload);
            this.panel1.Controls.Add(this.btnOpenHEX);
            this.panel1.Controls.Add(this.btnRead);
            this.panel1.Controls.Add(this.btnWrite);
            this.panel1.Controls.Add(this.btnReset);
            this.panel1.Location = new System.Drawing.Point(2, 117);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(248, 119);
            this.panel1.TabIndex = 91;
            // 
            // btnConnectToSNMP
            // 
            this.btnConnectToSNMP.Location = new System.Drawing.Point(2, 96);
            this.btnConnectToSNMP.Name = "btnConnectToSNMP";
            this.btnConnectToSNMP.Size = new System.Drawing.Size(115, 22);
            this.btnConnectToSNMP.TabIndex = 90;
            this.btnConnectToSNMP.Text = "Connect To SNMP";
            this.btnConnectToSNMP.UseVisualStyleBackColor = true;
            this.btnConnectToSNMP.Click += new System.EventHandler(this.btnConnectToSNMP_Click);
            // 
            // btnNVROptions
            // 
            this.btnNVROptions.Location = new System.Drawing.Point(123, 96);
            this.btnNVROptions.Name = "btnNVROptions";
            this.btnNVROptions.Size = new System.Drawing.Size(114, 22);
            this.btnNVROptions.TabIndex = 91;
            this.btnNVROptions.Text = "NVR Options";
            this.btnNVROptions.Visible = false;
            this.btnNVROptions.Click += new System.EventHandler(this.btnNVROptions_Click);
            // 
            // btnSaveHEX
            // 
            this.btnSaveHEX.Enabled = false;
            this.btnSaveHEX.Location = new System.Drawing.Point(123, 9);
            this.btnSaveHEX.Name = "btnSaveHEX";
            this.btnSaveHEX.Size = new System.Drawing.Size(114, 23);
            this.btnSaveHEX.TabIndex = 82;
            this.btnSaveHEX.Text = "Save HEX";
            this.btnSaveHEX.UseVisualStyleBackColor = true;
            this.btnSaveHEX.Visible = false;
            this.btnSaveHEX.Click += new System.EventHandler(this.btnSaveHEX_Click);
            // 
            // btnEnterBootload
            // 
            this.btnEnterBootload.Enabled = false;
            this.btnEnterBootload.Location = new System.Drawing.Point(2, 68);
            this.btnEnterBootload.Name = "btnEnterBootload";
            this.btnEnterBootload.Size = new System.Drawing.Size(115, 22);
            this.btnEnterBootload.TabIndex = 82;
            this.btnEnterBootload.Text = "Enter Bootload";
            this.btnEnterBootload.UseVisualStyleBackColor = true;
            this.btnEnterBootload.Click += new System.EventHandler(this.btnEnterBootload_Click);
            // 
            // btnOpenHEX
            // 
            this.btnOpenHEX.Location = new System.Drawing.Point(3, 9);
            this.btnOpenHEX.Name = "btnOpenHEX";
            this.btnOpenHEX.Size = new System.Drawing.Size(114, 23);
            this.btnOpenHEX.TabIndex = 81;
            this.btnOpenHEX.Text = "Open HEX";
            this.btnOpenHEX.UseVisualStyleBackColor = true;
            this.btnOpenHEX.Click += new System.EventHandler(this.btnOpenHEX_Click);
            // 
            // btnRead
            // 
            this.btnRead.Enabled = false;
            this.btnRead.Location = new System.Drawing.Point(123, 38);
            this.btnRead.Name = "btnRead";
            this.btnRead.Size = new System.Drawing.Size(114, 23);
            this.btnRead.TabIndex = 78;
            this.btnRead.Text = "Read";
            this.btnRead.UseVisualStyleBackColor = true;
            this.btnRead.Visible = false;
            this.btnRead.Click += new System.EventHandler(this.btnRead_Click);
            // 
            // btnWrite
            // 
            this.btnWrite.Enabled = false;
            this.btnWrite.Location = new System.Drawing.Point(3, 38);
            this.btnWrite.Name = "btnWrite";
            this.btnWrite.Size = new System.Drawing.Size(114, 23);
            this.btnWrite.TabIndex = 79;
            this.btnWrite.Text = "Write";
            this.btnWrite.UseVisualStyleBackColor = true;
            this.btnWrite.Click += new System.EventHandler(this.btnWrite_Click);
            // 
            // btnReset
            // 
            this.btnReset.Enabled = false;
            this.btnReset.Location = new System.Drawing.Point(123, 67);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(114, 23);
            this.btnReset.TabIndex = 80;
            this.btnReset.Text = "Restart Unit";
            this.btnReset.UseVisualStyleBackColor = true;
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // txtComPort
            // 
            this.txtComPort.Location = new System.Drawing.Point(59, 279);
            this.txtComPort.Name = "txtComPort";
            this.txtComPort.Size = new System.Drawing.Size(38, 20);
            this.txtComPort.TabIndex = 90;
            this.txtComPort.Text = "1";
            this.txtComPort.TextChanged += new System.EventHandler(this.txtComPort_TextChanged);
            // 
            // lblComPort
            // 
            this.lblComPort.AutoSize = true;
            this.lblComPort.Location = new System.Drawing.Point(1, 282);
            this.lblComPort.Name = "lblComPort";
            this.lblComPort.Size = new System.Drawing.Size(53, 13);
            this.lblComPort.TabIndex = 89;
            this.lblComPort.Text = "COM Port";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.btnEditScript);
            this.tabPage2.Controls.Add(this.progressBar1);
            this.tabPage2.Controls.Add(this.lblInstructions);
            this.tabPage2.Controls.Add(this.label1);
            this.tabPage2.Controls.Add(this.label2);
            this.tabPage2.Controls.Add(this.label3);
            this.tabPage2.Controls.Add(this.label4);
            this.tabPage2.Controls.Add(this.btnAutoWrite);
            this.tabPage2.Controls.Add(this.cbxEEPROM);
            this.tabPage2.Controls.Add(this.cbxProgram);
            this.tabPage2.Location = new System.Drawing.Point(4, 4);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(389, 306);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "SingleClick";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // btnEditScript
            // 
            this.btnEditScript.Enabled = false;
            this.btnEditScript.Location = new System.Drawing.Point(259, 8);
            this.btnEditScript.Name = "btnEditScript";
            this.btnEditScript.Size = new System.Drawing.Size(99, 39);
            this.btnEditScript.TabIndex = 103;
            this.btnEditScript.Text = "Edit Script (Debug mode)";
            this.btnEditScript.UseVisualStyleBackColor = true;
            this.btnEditScript.Visible = false;
            this.btnEditScript.Click += new System.EventHandler(this.btnEditScript_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(1, 282);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(235, 11);
            this.progressBar1.TabIndex = 102;
            // 
            // lblInstructions
            // 
            this.lblInstructions.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblInstructions.Location = new System.Drawing.Point(3, 117);
            this.lblInstructions.Name = "lblInstructions";
            this.lblInstructions.Size = new System.Drawing.Size(346, 112);
            this.lblInstructions.TabIndex = 101;
            this.lblInstructions.Text = "Instructions";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 47);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(71, 13);
            this.label1.TabIndex = 100;
            this.label1.Text = "HexFile name";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 34);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(93, 13);
            this.label2.TabIndex = 99;
            this.label2.Text = "BootloaderVersion";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(3, 21);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(41, 13);
            this.label3.TabIndex = 98;
            this.label3.Text = "NVRID";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(3, 5);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(244, 17);
            this.label4.TabIndex = 97;
            this.label4.Text = "No Device detected";
            // 
            // btnAutoWrite
            // 
            this.btnAutoWrite.Location = new System.Drawing.Point(61, 243);
            this.btnAutoWrite.Name = "btnAutoWrite";
            this.btnAutoWrite.Size = new System.Drawing.Size(117, 29);
            this.btnAutoWrite.TabIndex = 90;
            this.btnAutoWrite.Text = "Upgrade firmware";
            this.btnAutoWrite.UseVisualStyleBackColor = true;
            this.btnAutoWrite.Visible = false;
            this.btnAutoWrite.Click += new System.EventHandler(this.btnAutoWrite_Click);
            // 
            // cbxEEPROM
            // 
            this.cbxEEPROM.AutoSize = true;
            this.cbxEEPROM.Checked = true;
            this.cbxEEPROM.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbxEEPROM.Location = new System.Drawing.Point(204, 259);
            this.cbxEEPROM.Name = "cbxEEPROM";
            this.cbxEEPROM.Size = new System.Drawing.Size(140, 17);
            this.cbxEEPROM.TabIndex = 105;
            this.cbxEEPROM.Text = "Write EEPROM Memory";
            this.cbxEEPROM.UseVisualStyleBackColor = true;
            this.cbxEEPROM.Visible = false;
            // 
            // cbxProgram
            // 
            this.cbxProgram.AutoSize = true;
            this.cbxProgram.Checked = true;
            this.cbxProgram.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbxProgram.Location = new System.Drawing.Point(204, 236);
            this.cbxProgram.Name = "cbxProgram";
            this.cbxProgram.Size = new System.Drawing.Size(125, 17);
            this.cbxProgram.TabIndex = 104;
            this.cbxProgram.Text = "Write PROG Memory";
            this.cbxProgram.UseVisualStyleBackColor = true;
            this.cbxProgram.Visible = false;
            // 
            // lstDebug
            // 
            this.lstDebug.FormattingEnabled = true;
            this.lstDebug.Location = new System.Drawing.Point(-3, 332);
            this.lstDebug.Name = "lstDebug";
            this.lstDebug.Size = new System.Drawing.Size(373, 225);
            this.lstDebug.TabIndex = 98;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(393, 329);
            this.Controls.Add(this.lstDebug);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.cbxSNMPCardRS232Passthrough);
            this.Controls.Add(this.btnSettings);
            this.Controls.Add(this.btnConnectToSlave);
            this.Controls.Add(this.tbxHIDs);
            this.Controls.Add(this.btnErase);
            this.Controls.Add(this.btnSaveNVRFile);
            this.Controls.Add(this.btnOpenNVRFile);
            this.Controls.Add(this.tbxMain);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Bootloader Suite";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}

/*
 * Runs a scripted firmware and NVR upgrade of a connected unit, driving all device I/O and UI
 * through the host form. Initialize sets up the form from the flag fields below. btnSingleClick
 * runs on a worker thread: it stops some Windows services, optionally connects over SNMP, then
 * calls AutoWrite up to NumberOfUpgradeRetries + 1 times until OperationCompleted is set, and
 * finally restarts the services it stopped. AutoWrite can write hex files and NVR in bootload
 * mode, then works in user mode on the serial number, NVR, a RAM flag and a restart. Each failing
 * step records a message with Host.ProgramExitWithLog and returns, and SingleClickCompleted
 * reports the outcome from OperationCompleted and the per-attempt messages.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Serialization;


using BootLoader;
using Scripting;
using myUtils = BootLoader.myUtils;


/// <summary>
/// Script object loaded by the host; the fields are its configuration switches plus state shared
/// between the worker thread and the host's event callbacks.
/// </summary>
public class ScriptEngine : IScript
{
    /// <summary>
    /// Set in Initialize; every other member goes through it, so Initialize must run before any of
    /// them.
    /// </summary>
    private MainForm Host;
    /// <summary>
    /// Manual-reset signal that WriteHexFile waits on and eventWriteCompleted sets.
    /// </summary>
    private ManualResetEvent WriteCompletedEvent;
    /// <summary>
    /// One slot per upgrade attempt. It is sized once in Initialize, so its length must stay equal
    /// to the loop bounds in btnSingleClick and SingleClickCompleted.
    /// </summary>
    private string[] ErrorMessagesForEachAttempt;
    /// <summary>
    /// Result of the last hex write, written by eventWriteCompleted before it signals
    /// WriteCompletedEvent.
    /// </summary>
    private bool WriteSuccess = false;
    /// <summary>
    /// Cleared at the start of each AutoWrite and set only at its very end, so any early return
    /// leaves the attempt counted as failed.
    /// </summary>
    private bool OperationCompleted = false;
    private bool DebugMode = true;
    /// <summary>
    /// Feature switches read by AutoWrite; each one enables or skips one stage of the upgrade.
    /// </summary>
    private bool WriteHexFiles = false;
    private bool WriteFlash = false;
    private bool WriteNVRValuesUserMode = true;
    private bool WriteNVRValuesBootMode = false;
    private bool WriteNVRUsePageWrite = false;
    private bool WriteSpecialRamSetup = true;
    private bool CheckNVRID = false;
    private bool UpdateSerialNumber = false;
    /// <summary>
    /// NVR address of the two-byte serial number header. The serial text starts two addresses
    /// later.
    /// </summary>
    private byte SerialNumberStartingAddress = 158;
    private bool RestartUnitAfterUpgrade = true;
    private bool CustomNVRAdjustments = false;
    /// <summary>
    /// Count of extra attempts after the first. With 1, AutoWrite runs at most twice.
    /// </summary>
    private int NumberOfUpgradeRetries = 1;
    private bool StartWithUnitUnpowered = false;
    private bool ForceUSBAndRS232RadioButtons = false;
    private bool DisableUSBAndRS232RadioButtons = true;
    private bool ForceRS232 = false;
    private bool ForceUSB = true;

    /// <summary>
    /// Record which services StopPowerAlertSvcs actually stopped, so RestartPowerAlertSvcs starts
    /// only those.
    /// </summary>
    private bool PalNodeServiceRunning = false;
    private bool PalPALServiceRunning = false;
    private bool PalRosettaServiceRunning = false;


    // Called when this script is loaded and the BootLoader's form window has finished initializing.
    public void Initialize(MainForm HostForm)
    {
        // Every later call depends on Host, so it is stored first.
        Host = HostForm;
        WriteCompletedEvent = new ManualResetEvent(false);
        Host.DebugMode = DebugMode;
        // With NumberOfUpgradeRetries = 1 this gives 2 slots, one per possible AutoWrite call.
        ErrorMessagesForEachAttempt = new string[NumberOfUpgradeRetries + 1];
        if (DebugMode) System.Windows.Forms.MessageBox.Show("Script is in Debug mode!  Set DebugMode = false at the top of script.cs before release.");

        // Starts in the completed state. AutoWrite clears it at the beginning of each attempt.
        OperationCompleted = true;

        if (DisableUSBAndRS232RadioButtons) Host.DisallowUSBAndRS232 = true;

        // These must be reset each time Fwupgrade is run or else they are retained between runs.
        Host.radioRs232.Visible = false;
        Host.radioUSB.Visible = false;
        if (ForceUSBAndRS232RadioButtons)
        {
            Host.ForceAllowUSBAndRS232 = true;
            Host.radioRs232.Visible = true;
            Host.radioUSB.Visible = true;
        }

        // These texts must match the case labels used by the CustomNVRAdjustments switch in
        // AutoWrite. A text with no matching label writes no adjustment there.
        Host.cbxXmlDesc.Visible = true;
        Host.cbxXmlDesc.Items.Add("Option1");
        Host.cbxXmlDesc.Items.Add("Option2");
        Host.cbxXmlDesc.Items.Add("Option3");
        Host.cbxXmlDesc.Text = "Option1";

        // Both are checked independently, so if both flags were true, tsForceUSB would run last.
        if (ForceRS232) Host.tsForceRS232();
        if (ForceUSB) Host.tsForceUSB();

        Host.VendorIDUserList.Add(65535);   // allows all vendor IDs. Change to allow a particular vendor ID.
    }


    /// <summary>
    ///  This is called when the "Auto-Write" button is clicked.  
    /// This will be called in a thread so it won't interfere with the rest of the program.  
    /// The next line can be used to verify threading: 
    /// Host.tsLogDebug("btnSingleClick_ThreadID = " + Thread.CurrentThread.ManagedThreadId.ToString());
    /// </summary> 
    public void btnSingleClick()
    {
        // Clears the message left by a previous run so it is not shown as this run's failure.
        Host.ProgramExitMessage = "";
        Host.tsClearDebug();
        Host.tsLogDebug("Start of btnSingleClick");
        // Paired with RestartPowerAlertSvcs after the retry loop, which uses the flags set here.
        StopPowerAlertSvcs();

        // This method runs on a worker thread, so control changes are marshalled through
        // UIBlockingInvoke.
        Host.UIBlockingInvoke(delegate ()
        {
            Host.lblInstructions.Visible = false;
        });

        if (Host.ConnectThroughSNMP)
        {
            // The prompt is skipped in production test runs, which then rely on the unit already
            // being powered.
            if (StartWithUnitUnpowered && !Host.ProductionTest)
            {
                MessageBox.Show("Click OK then immediately plug unit into AC within less than 10 seconds.");
            }
            Host.btnConnectToSNMP_Click(Host, new System.EventArgs());
        }

        // Retries restart the whole sequence from device detection. Each attempt's exit message is
        // saved, then cleared so the next attempt does not inherit it; the last one is kept.
        for (int WriteAttempts = 0; WriteAttempts < NumberOfUpgradeRetries + 1; WriteAttempts++)
        {
            AutoWrite(); // (may be false).  This writes firmware and NVR, verifies NVRID, and performs other custom actions.
            // Saved before the success check, so even a successful attempt stores its message.
            ErrorMessagesForEachAttempt[WriteAttempts] = Host.ProgramExitMessage;
            if (OperationCompleted == true) break;
            Host.tsLogDebug("Failed upgrade attempt #" + (WriteAttempts + 1).ToString() +
                ".  Trying again. " + Host.ProgramExitMessage);
            // The clear is skipped on the final attempt. Trace with NumberOfUpgradeRetries = 1:
            // attempt 0 fails, its message is saved and cleared; attempt 1 fails, its message is
            // saved and kept, so SingleClickCompleted does not fall back to "Unspecified Failure".
            if (WriteAttempts < NumberOfUpgradeRetries) Host.ProgramExitMessage = "";
        }

        RestartPowerAlertSvcs();
        Host.tsLogDebug("End of btnSingleClick");
    }


    /// <summary>
    ///  This is called when the Auto Write process has completed.  
    /// It essentially turns the script back off now that the PowerAlert functions are available.
    /// </summary> 
    public void SingleClickCompleted()
    {
        Host.tsLogDebug("Start of SingleClickCompleted");

        if (OperationCompleted == true)
        {
            // Exit code 0 marks success. Failure codes come from the step that failed in
            // AutoWrite.
            Host.ProgramExitWithLog("Success", 0);
            if (Host.ProductionTest)
                Host.tsStatusShow(true);
            else
                MessageBox.Show("Successfully completed firmware upgrade process.");
        }
        else
        {
            // Used only when no step recorded a reason, for example when RestartUnit returns false
            // because the unit was not in user mode.
            if (Host.ProgramExitMessage == "") Host.ProgramExitWithLog("Unspecified Failure", 3);
            if (Host.ProductionTest) Host.tsStatusShow(false);
            if (!Host.CommandLineExecution)
            {
                string Temp = "Failed to upgrade firmware:";
                // This branch runs only if no attempt succeeded, so btnSingleClick never broke
                // early and every slot holds an attempt's message.
                for (int c = 0; c < NumberOfUpgradeRetries + 1; c++)
                {
                    Temp += "\r\nAttempt " + (c + 1).ToString() + ":" + "\r\n\t" + ErrorMessagesForEachAttempt[c];
                }
                System.Windows.Forms.MessageBox.Show(Temp);
            }
        }

        OperationCompleted = true;    // so the user can exit BootLoader if they want.
        Host.lblInstructions.Visible = true;
        // Re-enables the Auto-Write button on the UI thread.
        tsReEnableButtons();
        Host.tsLogDebug("End of SingleClickCompleted");
    }


    /// <summary>
    ///  This is called when the BootLoader download to the device completes (bootload mode only).  
    /// </summary> 
    public void eventWriteCompleted()
    {
        Host.tsLogDebug("eventWriteCompleted: " + Host.LastWriteResult.ToString());
        // Only the exact text "Write Complete" counts as success; any other result, including
        // different case, is a failure.
        if (Host.LastWriteResult == "Write Complete") WriteSuccess = true;
        else WriteSuccess = false;
        // WriteSuccess is assigned before Set, so the thread waiting in WriteHexFile reads this
        // write's result.
        WriteCompletedEvent.Set();
    }


    /// <summary>
    ///  This is called when the bootload-mode device (BL.exe related settings: Boot Device) is detected.
    /// </summary> 
    public void eventUserDeviceDetected()
    {
        Host.tsLogDebug("eventUserDeviceDetected");
    }

    /// <summary>
    ///  This is called when the user-mode device (BL.exe related settings: User Device) is detected.
    /// </summary> 
    public void eventBootDeviceDetected()
    {
        Host.tsLogDebug("eventBootDeviceDetected");
    }

    /// <summary>
    ///  This is called when the bootload-mode device (BL.exe related settings: Boot Device) is lost from the connection.
    /// </summary> 
    public void eventUserDeviceLost()
    {
        Host.tsLogDebug("eventUserDeviceLost");
    }

    /// <summary>
    ///  This is called when the user-mode device (BL.exe related settings: User Device) is lost from the connection.
    /// </summary> 
    public void eventBootDeviceLost()
    {
        Host.tsLogDebug("eventBootDeviceLost");
    }

    /// <summary>
    ///  This is called when the BootLoader is updating to the device.
    /// </summary> 
    public void eventUpdateUI()
    {
        Host.tsLogDebug("eventUpdateUI");
    }

    /// <summary>
    /// Only logs the change. AutoWrite reads cbxXmlDesc.Text directly when it applies custom NVR
    /// adjustments.
    /// </summary>
    public void eventCbxXmlDesc_SelectedIndexChanged(object sender, EventArgs e)
    {
        Host.tsLogDebug("eventCbxXmlDesc_SelectedIndexChanged to " + Host.cbxXmlDesc.Text);
    }


    /// <summary>
    ///  This is called to download firmware without using hex files and NVR full rewrite.
    /// </summary>
    private void AutoWrite()
    {
        Host.tsLogDebug("Start of AutoWrite");
        // Cleared first so that any early return below leaves this attempt marked as failed for
        // btnSingleClick.
        OperationCompleted = false;

        /* Force to make sure unit is connected before proceeding. */
        if (!Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout, 3000))
        {
            Host.ProgramExitWithLog("Couldn't connect to device.", 0);
            return;
        }
        Host.tsLogDebug("Device found");

        // The part number is checked only for a user-mode device. A unit already in bootload mode
        // passes through, and EnterBootloadMode checks again when it switches modes.
        if (Host.useri.DeviceDetected)
        {
            // Verify that the connected product is correct hardware.
            if (!CheckCompatiblePartnumbers())
            {
                Host.ProgramExitWithLog("Incompatible partnumber detected.  Partnumber found=" +
                    Host.Partnumber, 25);
                return;
            }
        }
        Host.tsLogDebug("Partnumber is valid");

        // The host's CheckCompatibleNVRIDs setting can still turn this into a pass even when the
        // script flag is on.
        if (CheckNVRID)
        {
            if (!CheckCompatibleNVRIDs())
            {
                Host.ProgramExitWithLog("Incompatible NVRID detected.  Partnumber found=" +
                    Host.Partnumber, 25);
                return;
            }
            Host.tsLogDebug("NVRID is valid");
        }

        /* Firmware Upgrade */
        // Choose between ASCII hex files and XML files, only use one not both.
        if (WriteNVRValuesBootMode || WriteHexFiles)
        {
            // Each file gets a fresh connection and bootload entry. The unit is restarted between
            // files but not after the last one, so it stays in bootload mode for the NVR steps
            // below. For example, with 2 files: file 0 written, restart, file 1 written, still in
            // bootload mode.
            if (WriteHexFiles && Host.NumHexFiles != 0)
            {
                for (int c = 0; c < Host.NumHexFiles; c++)
                {
                    if (!OpenHexFile(c))
                    {
                        Host.ProgramExitWithLog("Failed to Open hex file.", 27);
                        return;
                    }

                    if (!Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout, 3000))
                    {
                        Host.ProgramExitWithLog("Couldn't connect to device.", 0);
                        return;
                    }

                    // Also succeeds if the unit is already in bootload mode, for example after a
                    // previous hex file.
                    if (!EnterBootloadMode())
                    {
                        Host.ProgramExitWithLog("Failed to Enter bootload mode.", 28);
                        return;
                    }

                    // With WriteFlash false the files are opened and bootload mode is entered, but
                    // nothing is flashed.
                    if (WriteFlash)
                    {
                        if (!WriteHexFile())
                        {
                            Host.ProgramExitWithLog("Failed to write hex file.", 11);
                            return;
                        }
                    }
                    if (c != Host.NumHexFiles - 1) ExitBootloadMode();
                }
                Host.tsLogDebug("All hex files written");
            }
            else
            {
                // Reached when only WriteNVRValuesBootMode is set, or when WriteHexFiles is set
                // but the host lists no hex files.
                if (!EnterBootloadMode())   // If we didn't write hex files then we aren't in bootload mode yet.
                {
                    Host.ProgramExitWithLog("Failed to Enter bootload mode.", 28);
                    return;
                }
                Host.tsLogDebug("Entered bootload mode.");
            }

            /* Write NVR in bootload mode */
            if (WriteNVRValuesBootMode)
            {
                // Rebuilds the host's EEPROM buffer from the INI-named file before it is written
                // byte by byte over the bootloader.
                LoadNVRFileFromIni();
                Host.tsLogDebug("Writing NVR while in bootload mode");
                if (!tsWriteNVRInVpicBootMode())
                {
                    Host.ProgramExitWithLog("Failed to write NVR in bootload mode.", 26);
                    return;
                }
            }

            // Writes a value chosen by the combo box text to NVR address 0: Option1 writes 0,
            // Option2 writes 1, Option3 writes 3. Unlisted text writes nothing here.
            if (CustomNVRAdjustments)
            {
                Host.tsLogDebug("Writing Custom NVR Adjustments");
                switch (Host.cbxXmlDesc.Text)
                {
                    case "Option1":
                        if (!BootModeWriteNVRByteWithVerify(0, 0))
                        {
                            Host.ProgramExitWithLog("Failed to write NVR adjustments in bootload mode.", 28);
                            return;
                        }
                        break;
                    case "Option2":
                        if (!BootModeWriteNVRByteWithVerify(0, 1))
                        {
                            Host.ProgramExitWithLog("Failed to write NVR adjustments in bootload mode.", 28);
                            return;
                        }
                        break;
                    case "Option3":
                        if (!BootModeWriteNVRByteWithVerify(0, 3))
                        {
                            Host.ProgramExitWithLog("Failed to write NVR adjustments in bootload mode.", 28);
                            return;
                        }
                        break;
                }

                // Reads address 0 back and writes that same value again through the verifying
                // write.
                byte DataByte;
                if (!Host.booti.ReadNvrByte(0, out DataByte))
                {
                    Host.ProgramExitWithLog("Failed to write NVR adjustments in bootload mode.", 27);
                    return;
                }
                if (!BootModeWriteNVRByteWithVerify(0, DataByte))
                {
                    Host.ProgramExitWithLog("Failed to write NVR adjustments in bootload mode.", 28);
                    return;
                }

            }

            // Restarts the unit out of bootload mode so the user-mode steps below can find it.
            ExitBootloadMode();
        }

        /* Required after firmware write for product to work well */
        if (Host.useri.DeviceDetected)
        {
            // Verify that the connected product is correct hardware.
            if (!CheckCompatiblePartnumbers())
            {
                Host.ProgramExitWithLog("Incompatible partnumber detected.  Partnumber found=" +
                    Host.Partnumber, 29);
                return;
            }
            Host.tsLogDebug("Partnumber confirmed again");
        }
        else
        {
            Host.ProgramExitWithLog("Device not detected properly after firmware write process.", 30);
            return;
        }

        // The password is written before any NVR or RAM access in user mode.
        if (!Host.tsWritePassword())
        {
            Host.ProgramExitWithLog("Unable to write to device.", 31);
            return;
        }

        /* From here on out all changes will be in NVR */
        LoadNVRFileFromIni();

        // The header must read 3 in the second byte and 38 or 22 in the first, otherwise nothing
        // is changed.
        if (UpdateSerialNumber)
        {
            byte MSB;
            byte LSB;
            if (!Host.tsReadNvrByte(SerialNumberStartingAddress, out MSB))
            {
                Host.ProgramExitWithLog("Unable to read NVR.", 32);
                return;
            }
            if (!Host.tsReadNvrByte(SerialNumberStartingAddress + 1, out LSB))
            {
                Host.ProgramExitWithLog("Unable to read NVR.", 33);
                return;
            }
            if ((LSB != 3) || ((MSB != 38) && (MSB != 22)))
            {
                Host.ProgramExitWithLog("Invalid Serial Number found in NVR or incorrect address.", 34);
                return;
            }

            // The first header byte is twice the offset of the last serial byte. With start 158
            // and MSB 38, the end is 177, giving 18 bytes (160..177). With MSB 22, the end is 169,
            // giving 10 bytes.
            int EndNVRAddress = SerialNumberStartingAddress + MSB / 2;

            // This only edits Host.vpic.EEPROM. The unit itself is not written inside
            // EnterNewSerialNumber.
            if (!EnterNewSerialNumber(SerialNumberStartingAddress, EndNVRAddress))
            {
                Host.ProgramExitWithLog("Invalid Serial Number.", 35);
                return;
            }
        }

        /* NVR in User mode */
        if (WriteNVRValuesUserMode)
        {
            Host.tsLogDebug("Writing NVR...");
            // Written again before the NVR write. Its result is not checked here.
            Host.tsWritePassword();
            // This script only ever sets the host flag to true and never sets it back to false.
            if (WriteNVRUsePageWrite) Host.UseNVRPageWrite = true;
            if (!Host.tsWriteNVRInVPIC()) // If Host.UseNVRPageWrite is true, this will use "AA" command instead of "V" command.
            {
                Host.ProgramExitWithLog("Failed writing NVR in User mode.", 41);
                return;
            }
            Host.tsLogDebug("Completed writing NVR");
        }

        /* Special RAM */
        if (WriteSpecialRamSetup)
        {
            // The connection thread is stopped so it does not interfere with the raw RAM
            // read-modify-write. It is restarted after the 2 second pause that gives the unit time
            // to act on the flag, or at once when the RAM access fails.
            Host.tsStopDeviceConnectionThread();
            Host.tsWritePassword();
            byte RamValue = 0;
            // Read-modify-write of RAM address 20 that sets bit 1 and keeps the other bits. For
            // example, 0x10 becomes 0x12.
            if (!Host.useri.ReadRamByte(20, ref RamValue))
            {
                Host.tsStartDeviceConnectionThread();
                Host.ProgramExitWithLog("Failed reading ram", 115);
                return;
            }
            RamValue |= 0x02;
            if (!Host.useri.WriteRamByte(20, RamValue))
            {
                Host.tsStartDeviceConnectionThread();
                Host.ProgramExitWithLog("Failed writing ram", 116);
                return;
            }
            Thread.Sleep(2000);
            Host.tsStartDeviceConnectionThread();
            if (!Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout, 3000))
            {
                Host.ProgramExitWithLog("Couldn't connect to device.", 0);
                return;
            }
        }

        /* Restart Unit */
        if (RestartUnitAfterUpgrade)
        {
            Host.tsLogDebug("Restarting unit...");
            if (!RestartUnit()) return;
        }

        /* failsafe operation: If we don't detect the device before I make the next message box then something might be wrong with the unit. */
        if (!Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout, 100) || !Host.useri.DeviceDetected)
        {  // need user device here to test update done successfully.
            Host.ProgramExitWithLog("Device not detected properly after update process.", 36);
            return;
        }

        Host.tsLogDebug("Device detected properly after update process.");
        // Reached only if every enabled stage passed. This is the only place an attempt is marked
        // successful.
        OperationCompleted = true;
    }


    /// <summary>
    /// Reads the NVR file path from key WriteNVRFile in section SUITESETTINGS. An empty value
    /// leaves the EEPROM buffer untouched. A load failure is only logged, and the buffer has
    /// already been cleared by then.
    /// </summary>
    public void LoadNVRFileFromIni()
    {
        string MyTestPath = Host.ini.IniReadValue("SUITESETTINGS", "WriteNVRFile");
        if (MyTestPath.Length > 0)
        {
            Host.vpic.ClearEEPROM();   // Clear the EEPROM values since we are replacing the entire NVR.
            Host.tsLogDebug("Attempting to load NVR File: " + MyTestPath);
            if (!Host.tsOpenNVRFile(MyTestPath))
            {
                Host.tsLogDebug("Failed to load NVR File: " + MyTestPath);
            }
            else
                Host.tsLogDebug("Loaded NVR file: " + MyTestPath);
        }
    }


    /// <summary>
    /// Entries equal to 256 cannot be a byte value and mark addresses left unwritten. The first
    /// pass counts the other entries to size the progress bar, and the second pass writes them.
    /// Each byte gets two calls of the verifying write, each with its own retries. Any byte still
    /// failing stops the whole write with false.
    /// </summary>
    public bool tsWriteNVRInVpicBootMode()
    {
        // It will check for anything without a "256" and will attempt to write it.
        int NBytesToWrite = 0;
        for (int c = 0; c < Host.vpic.EEPROM.Length; c++)
        {
            if (Host.vpic.EEPROM[c] != 256) NBytesToWrite++;
        }
        Host.UIBlockingInvoke(delegate ()
        {
            Host.pgb1.Visible = true;
            Host.pgb1.Minimum = 0;
            Host.pgb1.Maximum = NBytesToWrite;
        });

        int NBytesWritten = 0;
        for (int c = 0; c < Host.vpic.EEPROM.Length; c++)
        {
            if (Host.vpic.EEPROM[c] != 256)
            {
                if (!BootModeWriteNVRByteWithVerify((short)c, (byte)Host.vpic.EEPROM[c]))
                {
                    if (!BootModeWriteNVRByteWithVerify((short)c, (byte)Host.vpic.EEPROM[c]))
                    {
                        return false;
                    }
                }
                NBytesWritten++;
                Host.UIBlockingInvoke(delegate ()
                {
                    // NBytesWritten is captured by the delegate, so the bar shows the count at the
                    // moment the UI thread runs it.
                    Host.pgb1.Value = NBytesWritten;
                });
            }
        }

        Host.UIBlockingInvoke(delegate ()
        {
            Host.pgb1.Visible = false;
        });

        return true;
    }


    /// <summary>
    /// Restarts the unit by entering bootload mode, then restarting the target from there. It needs
    /// a user-mode device at the start and returns false without an exit message otherwise. The
    /// other failures record codes 14 and 18.
    /// </summary>
    public bool RestartUnit()
    {
        if (!Host.useri.DeviceDetected) return false;
        Host.tsEnterBootloadMode();   // No instant restart operation supported in device
        Thread.Sleep(4000);
        Host.tsLogDebug("WriteHexFile: Looking for device in bootload mode...");
        // The wait's result is ignored. Success is judged by the bootloader's DeviceDetected flag
        // below.
        Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout, 3000);

        if (!Host.booti.DeviceDetected) // No instant restart operation supported in device
        {
            Host.ProgramExitWithLog("Failed to enter bootload mode.", 14);
            return false;
        }
        Host.tsLogDebug("RestartUnit: Device found in bootload mode.  Restarting unit...");
        Host.tsRestartTarget();
        Thread.Sleep(4000);
        if (!Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout, 3000))
        {
            Host.ProgramExitWithLog("Failed to find device after reboot operation.", 18);
            return false;
        }
        return true;
    }


    /// <summary>
    /// Index must be within 0..NumHexFiles-1 of Host.HexFiles. Opening a file records exit code 12
    /// on failure.
    /// </summary>
    public bool OpenHexFile(int Index)
    {
        if (!Host.tsOpenHEX(Host.HexFiles[Index]))
        {
            Host.ProgramExitWithLog("Error opening Hex file: " + Host.HexFiles[Index], 12);
            return false;
        }
        Host.tsLogDebug("Hex file opened successfully: " + Host.HexFiles[Index]);
        return true;
    }


    /// <summary>
    /// A user-mode device has its part number checked and is then commanded into bootload mode. A
    /// device already in bootload mode skips straight to the final check. Success means the
    /// bootloader interface sees the device.
    /// </summary>
    public bool EnterBootloadMode()
    {
        if (!Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout))
        {
            Host.ProgramExitWithLog("Lost communications with device while trying to write hex file.", 13);
            return false;
        }
        Host.tsLogDebug("WriteHexFile: Device is connected.");

        if (Host.useri.DeviceDetected)
        {
            // Verify that the connected product is correct hardware.
            if (!CheckCompatiblePartnumbers())
            {
                Host.ProgramExitWithLog("Incompatible partnumber detected.  Partnumber found=" +
                    Host.Partnumber, 5);
                return false;
            }

            Host.tsLogDebug("WriteHexFile: Entering bootload mode...");
            Host.tsEnterBootloadMode();
            Thread.Sleep(4000);
            Host.tsLogDebug("WriteHexFile: Looking for device in bootload mode...");
            // Two waits in a row give the bootloader extra time to appear. Neither result is
            // checked; the DeviceDetected flag decides.
            Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout, 3000);
            Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout);
            if (!Host.booti.DeviceDetected)
            {
                Host.ProgramExitWithLog("Failed to enter bootload mode.", 14);
                return false;
            }
        }

        // Also catches a device that was found but is in neither user mode nor bootload mode.
        if (!Host.booti.DeviceDetected)
        {
            Host.ProgramExitWithLog("Failed find device in bootload mode.", 15);
            return false;
        }

        return true;
    }


    /// <summary>
    /// WriteSuccess and the event are reset before starting the write. Otherwise a Set left over
    /// from a previous write would let WaitOne return at once with a stale result. WaitOne has no
    /// timeout, so this blocks until eventWriteCompleted is called.
    /// </summary>
    public bool WriteHexFile()
    {
        Host.tsLogDebug("Start of WriteHexFile");
        Host.tsLogDebug("WriteHexFile: Device found in bootload mode.  Starting tsWriteDevice()");
        WriteSuccess = false;
        WriteCompletedEvent.Reset();
        Host.tsWriteDevice();
        WriteCompletedEvent.WaitOne();

        if (!WriteSuccess)
        {
            Host.ProgramExitWithLog("Write failed.", 17);
            return false;
        }


        Host.tsLogDebug("WriteHexFile: tsWriteDevice() complete.");
        return true;
    }


    /// <summary>
    /// Always attempts the restart. It returns false with code 18 if the device does not reappear.
    /// </summary>
    public bool ExitBootloadMode()
    {
        // Restart the device to get it out of bootload mode.
        Host.tsLogDebug("Restarting unit...");
        Host.tsRestartTarget();
        Thread.Sleep(4000);
        if (!Host.tsWaitTilDeviceFound(Host.DeviceConnectionTimeout, 3000))
        {
            Host.ProgramExitWithLog("Failed to find device after write operation.", 18);
            return false;
        }
        return true;
    }


    /// <summary>
    /// Polls report 156 up to 100 times with no delay between polls. "-1" counts as no answer. It
    /// returns true at the first answer whose value does not have chkbit bit 4 set, and false after
    /// 100 polls.
    /// </summary>
    public bool WaitTilProductionTestCmdFinished()
    {
        for (int c = 0; c < 100; c++)
        {
            string StringStatus;
            Host.tsGetReportHex(156, out StringStatus);
            if (StringStatus != "-1")
            {
                int StatusValue = myUtils.Hex2Dec(myUtils.FXD(StringStatus, 2));
                if (myUtils.chkbit(StatusValue, 4)) { }
                else
                {
                    Host.tsLogDebug("ProdCmd Status: " + StringStatus);
                    return true;
                }
            }
        }
        return false;
    }


    /// <summary>
    /// The write and the read are each tried at most twice. It returns true only if the byte read
    /// back equals the byte written.
    /// </summary>
    public bool BootModeWriteNVRByteWithVerify(short nvraddr, byte nvrbyte)
    {
        /* Write */
        if (!Host.booti.WriteNvrByte(nvraddr, nvrbyte))
        {
            if (!Host.booti.WriteNvrByte(nvraddr, nvrbyte))
            {   // try again
                return false;
            }
        }

        /* Verify */
        byte VerifyValue;
        if (!Host.booti.ReadNvrByte(nvraddr, out VerifyValue))
        {
            if (!Host.booti.ReadNvrByte(nvraddr, out VerifyValue))
            {   // try again
                return false;
            }
        }
        if (VerifyValue != nvrbyte) return false;	// verify failed. No second try because we usually try to set same value from scratch every time.
        return true;
    }


    /// <summary>
    /// A part number passes when it starts with any non-empty entry in Host.CompatiblePartnumbers.
    /// Only the device's value is uppercased, so list entries must already be uppercase: entry
    /// "AB12" matches "ab1234". It passes outright if the host check is off. It also passes for a
    /// bootload-mode device reporting "FFFFFFFF". Any exception records code 33 and fails.
    /// </summary>
    public bool CheckCompatiblePartnumbers()
    {
        Host.tsLogDebug("Start of CheckCompatiblePartnumbers");
        try  // need this because this function gets called before device is detected.
        {
            if (Host.CheckCompatiblePartnumbers)
            {
                bool FoundCompatiblePartnumber = false;

                if (Host.booti.DeviceDetected == true && Host.Partnumber == "FFFFFFFF")
                {
                    // during first testing we got 0xFFFFFFFF in the partnumber.
                }
                else
                {
                    for (int c = 0; c < Host.CompatiblePartnumbers.Length; c++)
                    {
                        if (Host.CompatiblePartnumbers[c].Length > 0 &&
                            Host.Partnumber.Length >= Host.CompatiblePartnumbers[c].Length &&
                            Host.Partnumber.Substring(0, Host.CompatiblePartnumbers[c].Length).ToUpper() == Host.CompatiblePartnumbers[c])
                        {
                            // Found match!
                            FoundCompatiblePartnumber = true;
                            break;
                        }
                    }
                    if (FoundCompatiblePartnumber == false)
                    {
                        Host.tsLogDebug("CheckCompatiblePartnumbers: No valid partnumber found.");
                        return false;
                    }
                }
            }
        }
        catch (Exception Ex)
        {
            Host.tsLogDebug("Partnumber: " + Host.Partnumber);
            Host.ProgramExitWithLog("Exception in CheckCompatiblePartnumbers: " + Ex.Message, 33);
            return false;
        }

        Host.tsLogDebug("End of CheckCompatiblePartnumbers.  Partnumber valid.");
        return true;
    }

    /// <summary>
    /// Uses the same case rule and prefix matching as CheckCompatiblePartnumbers. It passes
    /// outright if the host check is off, and a blank NVRID fails. There is no exception handling
    /// here.
    /// </summary>
    public bool CheckCompatibleNVRIDs()
    {
        Host.tsLogDebug("Start of CheckCompatibleNVRIDs.  NVRID = " + Host.NvrID);
        if (Host.CheckCompatibleNVRIDs)
        {
            bool FoundCompatibleNVRID = false;
            if (Host.NvrID.Length == 0)
            {
                Host.tsLogDebug("CheckCompatibleNVRIDs: NVRID is blank.");
                return false;
            }
            for (int c = 0; c < Host.CompatibleNVRIDs.Length; c++)
            {
                if (Host.CompatibleNVRIDs[c].Length > 0 &&
                    Host.NvrID.Length >= Host.CompatibleNVRIDs[c].Length &&
                    Host.NvrID.Substring(0, Host.CompatibleNVRIDs[c].Length).ToUpper() == Host.CompatibleNVRIDs[c])
                {
                    // Found match!
                    FoundCompatibleNVRID = true;
                    break;
                }
            }
            if (FoundCompatibleNVRID == false)
            {
                Host.tsLogDebug("CheckCompatibleNVRIDs: No valid NVRID found.");
                return false;
            }
        }
        Host.tsLogDebug("End of CheckCompatibleNVRIDs.  NVRID valid.");
        return true;
    }


    private void tsReEnableButtons()
    {
        // Single button should be disabled when not in use to prevent issues.
        Host.UIBlockingInvoke(delegate ()
        {
            // Focus returns to the button so the next run can be started from the keyboard.
            Host.btnAutoWrite.Enabled = true;
            Host.btnAutoWrite.Focus();
        });
    }


    /// <summary>
    /// Shows the current serial number, asks for an 18-character replacement and stores it,
    /// uppercased, in the EEPROM buffer. Addresses StartNVRAddress+2 through EndNVRAddress hold the
    /// text. With a 22 header only 10 bytes are read and written, so only the first 10 typed
    /// characters are used.
    /// </summary>
    private bool EnterNewSerialNumber(int StartNVRAddress, int EndNVRAddress)
    {
        Host.tsLogDebug("Start of EnterNewSerialNumber");
        string SerialNumberAscii;
        byte TempByte = 0;
        byte[] TempSerialNumber = new byte[18];
        int WriteCounter = 0;

        Host.tsLogDebug("Reading present serial number...");
        for (int c = StartNVRAddress + 2; c <= EndNVRAddress; c++)
        {
            if (Host.tsReadNvrByte(c, out TempByte) == false)
            {
                Host.tsLogDebug("EnterNewSerialNumber Failed to read NVR at address " + c);
                return false;
            }
            // The buffer holds 18 bytes. Unread positions stay zero, so a 10-byte serial shows
            // trailing NUL characters in the prompt.
            TempSerialNumber[WriteCounter++] = TempByte;
        }

        Host.tsLogDebug("Converting serial number to a string");
        try
        {
            SerialNumberAscii = System.Text.Encoding.ASCII.GetString(TempSerialNumber);
        }
        catch (Exception exc)
        {
            string ErrorMessage = "EnterNewSerialNumber Exception converting serial number to a string. " + exc.Message;
            Host.ProgramExitWithLog(ErrorMessage, 37);
            return false;
        }

        string InputBox = Host.tsInputBox("Enter new serial number below (scan with barcode scanner or type it in):\n" +
            "Present Serial number = " + SerialNumberAscii + "\n(Note the serial number must be 18 characters)",
            "Enter serial number", "");
        // The length is checked before uppercasing. Anything other than exactly 18 characters
        // aborts with code 38.
        if (InputBox.Length != 18)
        {
            string ErrorMessage = "Incorrect serial number length entered.  No changes made to the unit.";
            Host.ProgramExitWithLog(ErrorMessage, 38);
            return false;
        }
        InputBox = InputBox.ToUpper();

        System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
        try
        {
            // ASCII encoding replaces characters outside ASCII with '?', so the result still has
            // 18 bytes.
            TempSerialNumber = encoding.GetBytes(InputBox);
        }
        catch (Exception exc)
        {
            string ErrorMessage =
                "EnterNewSerialNumber Exception getting bytes of new serial number. " + exc.Message;
            Host.ProgramExitWithLog(ErrorMessage, 39);
            return false;
        }
        WriteCounter = 0;
        // Add the start of text and byte count.
        Host.vpic.EEPROM[StartNVRAddress] = (short)((EndNVRAddress - StartNVRAddress) * 2);       // start of text marker, 38 or 22 as read
        Host.vpic.EEPROM[StartNVRAddress + 1] = 3;      // byte count marker
        // Copies EndNVRAddress - StartNVRAddress - 1 bytes: 18 for a 38 header, 10 for a 22
        // header.
        for (int c = StartNVRAddress + 2; c <= EndNVRAddress; c++)
        {
            Host.vpic.EEPROM[c] = TempSerialNumber[WriteCounter++];
        }

        Host.tsLogDebug("End of EnterNewSerialNumber");
        return true;
    }


    /// <summary>
    /// The flags are cleared first so a service stopped in an earlier run is not restarted twice.
    /// Only services found running are stopped and flagged, each with a 30 second timeout.
    /// </summary>
    public void StopPowerAlertSvcs()
    {
        PalNodeServiceRunning = false;
        PalPALServiceRunning = false;
        PalRosettaServiceRunning = false;

        string ServiceName = "PowerAlert Cart Manager - Node Service";
        if (Host.CheckIfServiceRunning(ServiceName))
        {
            PalNodeServiceRunning = true;
            Host.tsLogDebug("Stopping service: " + ServiceName);
            Host.StopService(ServiceName, TimeSpan.FromSeconds(30));
        }

        ServiceName = "PowerAlert Cart Manager - PAL Service";
        if (Host.CheckIfServiceRunning(ServiceName))
        {
            PalPALServiceRunning = true;
            Host.tsLogDebug("Stopping service: " + ServiceName);
            Host.StopService(ServiceName, TimeSpan.FromSeconds(30));
        }

        ServiceName = "PowerAlert Cart Manager - Rosetta Service";
        if (Host.CheckIfServiceRunning(ServiceName))
        {
            PalRosettaServiceRunning = true;
            Host.tsLogDebug("Stopping service: " + ServiceName);
            Host.StopService(ServiceName, TimeSpan.FromSeconds(30));
        }
    }


    /// <summary>
    /// Starts only the services flagged by StopPowerAlertSvcs, each with a 30 second timeout.
    /// </summary>
    public void RestartPowerAlertSvcs()
    {
        string ServiceName;
        if (PalNodeServiceRunning)
        {
            ServiceName = "PowerAlert Cart Manager - Node Service";
            Host.tsLogDebug("Starting service: " + ServiceName);
            Host.StartService(ServiceName, TimeSpan.FromSeconds(30));
        }

        if (PalPALServiceRunning)
        {
            ServiceName = "PowerAlert Cart Manager - PAL Service";
            Host.tsLogDebug("Starting service: " + ServiceName);
            Host.StartService(ServiceName, TimeSpan.FromSeconds(30));
        }

        if (PalRosettaServiceRunning)
        {
            ServiceName = "PowerAlert Cart Manager - Rosetta Service";
            Host.tsLogDebug("Starting service: " + ServiceName);
            Host.StartService(ServiceName, TimeSpan.FromSeconds(30));
        }
    }


}   // end of script

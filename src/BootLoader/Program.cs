/*
 * Runs the application's main window and sets the process exit code from the command-line
 * arguments. The exit code starts at 2. With "-?" a help box is shown and the process exits with 0
 * before any form is created. Otherwise MainForm gets the parsed arguments, and the code below
 * continues only after that form's message loop ends.
 */
using BootLoader;
using CommandLine.Utility;
using System.Windows.Forms;
using System;

namespace BootLoader
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] Args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            // start exit code with "unable to process request" 0x2 (out of 0)
            Environment.ExitCode = 2;

            MainForm mainForm;
            // Built even when Args is empty, because both branches pass it to MainForm.
            Arguments commandLine = new Arguments(Args);

            // If arguments have been passed in...
            if (Args.Length != 0)
            {
                if (commandLine.HasParameter("?"))
                {
                    MessageBox.Show("Command line parameters are:\n-programandexit      automatically execute the single click action and return an error code when it is complete.  (0 for success, else for fail)\n-ini <inifilename>   Specify ini file to use for upgrade process.  Note the folder path will automatically be selected as the same as the executable path.\n-useinternalscript     Setting this option forces the internal TestScript.cs to be used as the script file instead of the one specified in the .ini file.\n-?                   Show this help prompt");

                    Environment.Exit(0);
                }
                else
                {
                    mainForm = new MainForm(commandLine);                    

                    Application.Run(mainForm);

                    // With -programandexit, reaching this point ends the process with 2, the
                    // failure code set above; without it the process exits with 0.
                    if (commandLine.HasParameter("programandexit"))
                    {
                        Environment.Exit(2);    // unable to process program + initiate SNMP command
                    }
                    else
                    {
                        Environment.Exit(0);
                    }
                }                
            }
            else    // No arguments, show dialog box
            {
                // The form still receives an Arguments object here; it was built from an empty
                // array.
                mainForm = new MainForm(commandLine);
                Application.Run(mainForm);
                Environment.Exit(0);
            }
        }
    }
}

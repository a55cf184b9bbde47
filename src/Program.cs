/*
 * Checks that the program got exactly one argument, "0" or "1". Otherwise it shows an error box
 * and ends with exit code -1. A valid mode is passed to frmMain, and the form then runs the
 * message loop.
 */
using System;
using System.Windows.Forms;

namespace ROICalibration_noGUI
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string mode = null;



            if (args.Length != 1)
            {
                MessageBox.Show("Args Incompatible", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                System.Environment.Exit(-1);
            }
            else
            {
                mode = args[0];
                if (!(mode == "0" | mode == "1"))
                {
                    MessageBox.Show("Args Incompatible", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    System.Environment.Exit(-1);
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // frmMain's constructor uses the mode to choose which config key names the serial
            // port, before the form is shown.
            Application.Run(new frmMain(mode));

        }
    }
}

/*
 * Runs one calibration exchange over a serial port. The constructor maps the mode to a port name
 * from the application config, opens the port through ObvolixSerialPort and only then builds the
 * form. When the form is shown, it sends a two-part start request and polls the port's payload
 * index until six bytes arrive or 90 seconds pass. HandleAnswerOrTimeout then checks the answer.
 * Errors go through RaiseErrorMessage, which logs them and shows a message box, while
 * ExitWithErrorMessage and ExitCleanly close the port and end the process. Every log line goes
 * through AppendLineToLog, which clears the log file on its first call and serializes writes with
 * a static reader-writer lock.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Configuration;
using System.Globalization;
using System.Security.Permissions;

using ROICalibration_noGUI.Properties;
using ObvolixSerialPort;

namespace ROICalibration_noGUI
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Serial settings passed in this order, together with the open retry count, to the
        /// ObvolixSerialPort constructor.
        /// </summary>
        private static readonly int baudRate = 115200;
        private static readonly int numberOfDataBits = 8;
        private static readonly Parity parity = Parity.None;
        private static readonly StopBits numberOfStopBits = StopBits.One;
        private static readonly Handshake handshake = Handshake.None;
        private static readonly int serialReadTimeout = 500;
        private static readonly int serialWriteTimeout = 500;
        private static readonly int serialOpenMaxTries = 3;

        /// <summary>
        /// Sent as two separate writes 500 ms apart in frmMain_Shown, part 1 first and then part 2.
        /// </summary>
        private static readonly byte[] requestROIStart_part1 = { 0x43, 0x41, 0x4C, 0x2D, 0x45, 0x4E, 0x44 }; // C A L - E N D
                                                                                                             // below is the command and the delimiter
        private static readonly byte[] requestROIStart_part2 = { 0x03, 0x20, 0x1B, 0x80 }; // 3 [space] ESC 0x80

        private static readonly byte[] requestROIStop = { 0x03, 0x21, 0x18, 0x03}; // 3 ! CANCEL ETX

        /// <summary>
        /// Compared against differences of GetTimeInMs, so the wait for an answer lasts at most
        /// about 90 seconds.
        /// </summary>
        private static readonly int obvolixVisionTimeout = 90000;

        private static readonly string messageBoxTitle = "Obvolix ROI Calibration";

        /// <summary>
        /// Cleared after the first AppendLineToLog call deletes the previous log file, so each run
        /// starts a fresh log.
        /// </summary>
        private static bool firstLog = true;
        /// <summary>
        /// Guards the delete and every append on logFilePath. Only writer locks are taken.
        /// </summary>
        private static System.Threading.ReaderWriterLock locker = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// A relative path, so the file is resolved against the process's current working
        /// directory.
        /// </summary>
        private static string logFilePath;

        /// <summary>
        /// Assigned in the constructor only after the port name has been validated. ExitCleanly
        /// tolerates it still being null.
        /// </summary>
        public ObvolixSerialPort.ObvolixSerialPort serialPort;
        // Define a function pointer to use the PrecisionTime instead of DateTime.Now
        public Func<long> GetTimeInMs = () => DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

        #region the init
        /// <summary>
        /// Modes "0" and "1" read different config keys. Program already rejects other values, so
        /// the else branch is reached only when the form is created with some other string.
        /// </summary>
        public frmMain(string mode)
        {

            string portName;

            // Must be set before the first AppendLineToLog call, which deletes this path and then
            // appends to it.
            logFilePath = "roi_calibration_log.txt";


            // The true argument prefixes the banner with a line break. Because this first call
            // also deletes the old log, the new file starts with an empty line.
            AppendLineToLog("*** ROI Calibration uart control program starts ***", true);

            if (mode == "0")
                portName = retrieveValueFromConfigFile("serialPortNameAdvantech");
            else if (mode == "1")
                portName = retrieveValueFromConfigFile("serialPortNameCongatec");
            else
            {
                // Gives portName a definite value for the compiler, since Environment.Exit does
                // not return.
                portName = "";
                MessageBox.Show("Args not compatible", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(-1);
            }

            // For example, "com3" passes, while "" or "/dev/ttyS0" exits with error code 10. A
            // missing key has already exited inside retrieveValueFromConfigFile, so portName is
            // not null here.
            if (!(portName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase)))
            {
                ExitWithErrorMessage("The serial port name key in the config file WAS found but its content is invalid: it must start with \"COM\" (case insensitive)", 10);
            }

            // The port object receives the same log path as this form.
            serialPort = new ObvolixSerialPort.ObvolixSerialPort(portName,
                                                            baudRate,
                                                            numberOfDataBits,
                                                            parity,
                                                            numberOfStopBits,
                                                            handshake,
                                                            serialReadTimeout,
                                                            serialWriteTimeout,
                                                            serialOpenMaxTries,
                                                            logFilePath);

            // A false return from StartUART shows the code 12 message and ends the process.
            if (!serialPort.StartUART())
            {
                ExitWithErrorMessage($"Error when trying to open the Serial Port {portName}", 12);
            }

            // The form is built only after the port is open, so a configuration or port error
            // exits before the form appears.
            InitializeComponent();
        }

        /// <summary>
        /// Returns the appSettings value for the key. A missing key shows error 11 and exits, so
        /// callers never receive null.
        /// </summary>
        private string retrieveValueFromConfigFile(string key)
        {
            if (ConfigurationManager.AppSettings[key] == null)
            {
                ExitWithErrorMessage($"Could not find application configuration file \"{key}\" key", 11);
            }
            return ConfigurationManager.AppSettings[key];
        }
        #endregion

        private void frmMain_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs the whole exchange on the UI thread: Thread.Sleep blocks the form, and
        /// Application.DoEvents in the wait loop lets it process messages meanwhile. Every path
        /// through the loop body ends in a call that exits the process.
        /// </summary>
        private void frmMain_Shown(object sender, EventArgs e)
        {
            while (true)
            {

                // Makes the form visible before the blocking sleep below.
                Show();

                // wait a pretty long time for ObvolixSDX to show up
                Thread.Sleep(1000);

                try
                {
                    // Listening starts before the request is written and stops only after the wait
                    // ends. The payload is read after that.
                    serialPort.StartListeningForPayload();
                    serialPort.WriteArrayToSerialPort(requestROIStart_part1);
                    Thread.Sleep(500);
                    serialPort.WriteArrayToSerialPort(requestROIStart_part2);

                    // we wait while the serial port has not received a payload, or a very con-considerable timeout is met
                    var waitStart = GetTimeInMs();
                    // Stops once at least six payload bytes are counted or 90000 ms have elapsed.
                    // If the index reaches 6 after 3 s, the loop stops then. If it stays at 4, the
                    // loop stops after 90 s and HandleAnswerOrTimeout reports a timeout.
                    while (serialPort.incomingSerialData_payloadIndex < 6 & (GetTimeInMs() - waitStart) < obvolixVisionTimeout)
          
                    {
                        Application.DoEvents();
                        Thread.Sleep(100);
                    }

                    serialPort.StopListeningForPayload();

                    // The returned message is discarded because RaiseErrorMessage has already
                    // shown it.
                    bool operationSucceeded;

                    (operationSucceeded, _) = HandleAnswerOrTimeout();

                    this.Hide();
                    if (operationSucceeded)
                    {
                        MessageBox.Show(strings.roiSuccessMessage, messageBoxTitle);

                        ExitCleanly();
                    }
                    else
                    {
                        // we do not use ExitWtihErrorMessage because it already has been done in RaiseErrorMessage, embedded in Handle
                        ExitCleanly();
                    }
                }
                catch (Exception ee)
                {
                    // Hides the maximized, topmost form before the error box appears. Code 0 has
                    // no case in RaiseErrorMessage, so the operator sees "[Unknown error]" while
                    // the log gets the exception type and message.
                    this.Hide();
                    ExitWithErrorMessage($"An error occurred during the calibration process: {ee.GetType()}: {ee.Message}", 0);
                }
            }
        }
        #region outcome of calibration

        /// <summary>
        /// Returns (succeeded, operator message). The answer is examined only when exactly six
        /// bytes were counted. Any other count, including more than six, is reported as a timeout
        /// with code 6. The checks run in order (prefix, announced length, command byte, trailing
        /// pair), and the first one that fails picks codes 1 to 4.
        /// </summary>
        private (bool, string) HandleAnswerOrTimeout()
        {
            // Check the answer format and CRC16
            if (serialPort.incomingSerialData_payloadIndex == 6)
            {
                if (!(serialPort.incomingSerialData_payload[0] == 0x4F
                     & serialPort.incomingSerialData_payload[1] == 0x4B))
                {
                    return (false, RaiseErrorMessage("ObvolixVision: the answer does not start with \"OK\"", 1));
                }

                if (serialPort.incomingSerialData_payload[2] != 0x03)
                {
                    return (false, RaiseErrorMessage($"ObvolixVision: the answer announced an unexpected length. The expected length to be announced is 3 (we received {serialPort.incomingSerialData_payload[2]})", 2));
                }

                // The command byte is compared with the characters '0', '1' and '2', not with the
                // values 0, 1 and 2.
                if (!(serialPort.incomingSerialData_payload[3] == '0' |
                      serialPort.incomingSerialData_payload[3] == '1'|
                      serialPort.incomingSerialData_payload[3] == '2'
                   ))
                {
                    return (false, RaiseErrorMessage($"ObvolixVision: the answer command byte is invalid : it should be either 0x30 or 0x31 or 0x32 (we received {serialPort.incomingSerialData_payload[3]})", 3));
                }

                // Each command byte has exactly one accepted trailing pair in bytes 4 and 5. For
                // example, '1' needs 0x2b then 0x83, so '1' followed by 0x28 0x00 fails with code
                // 4.
                if (!  ((serialPort.incomingSerialData_payload[3] == '0' &
                         serialPort.incomingSerialData_payload[4] == 0x28 &
                        serialPort.incomingSerialData_payload[5] == 0x0 )|


                         ( serialPort.incomingSerialData_payload[3] == '1' &
                          serialPort.incomingSerialData_payload[4] == 0x2b & 
                          serialPort.incomingSerialData_payload[5] == 0x83)|
                         (serialPort.incomingSerialData_payload[3] == '2' &
                         serialPort.incomingSerialData_payload[4] == 0xab &
                        serialPort.incomingSerialData_payload[5] == 0x81)
                    )
                    )
                {
                    return (false, RaiseErrorMessage("ObvolixVision: the answer CRC16 is incorrect", 4));
                }

                // test passed

                switch (serialPort.incomingSerialData_payload[3])
                {
                    // '0' is the only outcome reported as success, and the only one logged without
                    // an error box.
                    case (byte)'0':
                        AppendLineToLog("ObvolixVision indicated that the calibration SUCCEEDED");

                        return (true, "");
                    case (byte)'1':
                        return (false, RaiseErrorMessage("ObvolixVision: ObvolixVision indicated that the calibration FAILED", 5));
                    case (byte)'2':
                        return (false, RaiseErrorMessage("ObvolixVision: ObvolixVision indicated that it received an incorrect CRC", 7));
                    default:
                        return (false, ""); // we were never here so..
                }
            }
            else
            {
                return (false, RaiseErrorMessage("ObvolixVision: the timeout is OVER; ObvolixVision failed to answer", 6));
            }
        }

        #region error handling
        /// <summary>
        /// Writes the technical text to the log, shows the operator text for the code in an error
        /// box and returns it. Codes 1 to 7 get the failure prefix, codes 10 to 12 stand alone, any
        /// other code yields "[Unknown error]".
        /// </summary>
        private string RaiseErrorMessage(string errorMessageLog, int errorCode)
        {
            string result;

            switch (errorCode)
            {
                case 1:
                    {
                        result = strings.roiFailureMessagePrefix + strings.roiError_1;
                        break;
                    }
                case 2:
                    {
                        result = strings.roiFailureMessagePrefix + strings.roiError_2;
                        break;
                    }
                case 3:
                    {
                        result = strings.roiFailureMessagePrefix + strings.roiError_3;
                        break;
                    }
                case 4:
                    {
                        result = strings.roiFailureMessagePrefix + strings.roiError_4;
                        break;
                    }
                case 5:
                    {
                        result = strings.roiFailureMessagePrefix + strings.roiError_5;
                        break;
                    }
                case 6:
                    {
                        result = strings.roiFailureMessagePrefix + strings.roiError_6;
                        break;
                    }
                case 7:
                    {
                        result = strings.roiFailureMessagePrefix + strings.roiError_7;
                        break;
                    }
                case 10:
                    {
                        result = strings.otherError_10;
                        break;
                    }
                case 11:
                    {
                        result = strings.otherError_11;
                        break;
                    }
                case 12:
                    {
                        result = strings.otherError_12;
                        break;
                    }
                default:
                    {
                        result = "[Unknown error]";
                        break;
                    }
            }
            // The technical text is logged before the modal box opens, so the log holds it while
            // the box waits for the operator.
            AppendLineToLog(errorMessageLog);
            MessageBox.Show(result, messageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // HandleAnswerOrTimeout passes this text back in its tuple, while ExitWithErrorMessage
            // ignores it.
            return result;

        }

        /// <summary>
        /// Logs and shows the error as RaiseErrorMessage does, then closes the port, logs the exit
        /// line and ends the process with exit code 0.
        /// </summary>
        private void ExitWithErrorMessage(string errorMessageLog, int errorCode)
        {
            RaiseErrorMessage(errorMessageLog, errorCode);
            ExitCleanly();
        }
        #endregion
        #endregion



        // log writer
        private void AppendLineToLog(string lineToAppend, bool newline = false)
        {
            // The first call removes any log left by an earlier run. File.Delete does nothing when
            // the file does not exist.
            if (firstLog)
            {
                try
                {
                    // A timeout of int.MaxValue milliseconds makes the wait practically unbounded.
                    locker.AcquireWriterLock(int.MaxValue);
                    File.Delete(logFilePath);
                }
                finally
                {
                    locker.ReleaseWriterLock();
                }
                firstLog = false;
            }
            // The console gets the raw text. Only the file line gets the timestamp and the
            // optional line-break prefix.
            Console.WriteLine(lineToAppend);
            // Invariant culture keeps the format fixed. A call at 14:05:09.123 UTC gives a file
            // line like "[YYYY-MM-DD 14:05:09.123 (GMT)] text".
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string newlinePrefix = newline ? "\n" : "";
            lineToAppend = newlinePrefix + "[" + timestamp + " (GMT)] " + lineToAppend;
            try
            {

                locker.AcquireWriterLock(int.MaxValue);

                // AppendAllLines adds a line terminator after the entry and creates the file again
                // if it was deleted above.
                File.AppendAllLines(logFilePath, new string[] { lineToAppend });
            }
            finally
            {
                locker.ReleaseWriterLock();
            }
        }


        /// <summary>
        /// The NullReferenceException catch covers a serialPort that was never assigned. This
        /// happens with exits from the constructor on errors 10 and 11, which occur before the port
        /// object is created.
        /// </summary>
        public void ExitCleanly()
        {
            try
            {
                serialPort.Close();
            }
            catch (NullReferenceException) { }
            AppendLineToLog("*** ROI Calibration uart control program EXITS ***");
            // Exit code 0 is used for every exit through this method, including the error exits
            // coming from ExitWithErrorMessage.
            Environment.Exit(0);
        }



    }
}

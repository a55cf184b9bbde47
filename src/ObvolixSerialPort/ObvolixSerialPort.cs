using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace ObvolixSerialPort
{
    /// <summary>
    /// A serial port that opens with a number of tries, writes byte arrays and collects the bytes
    /// that arrive while it listens.
    /// </summary>
    public class ObvolixSerialPort
    {
        // Every byte received since StartListeningForPayload, and how many there are.
        public byte[] incomingSerialData_payload = new byte[64];
        public int incomingSerialData_payloadIndex;

        private readonly SerialPort serialPort;
        private readonly int openMaxTries;
        private readonly string logFilePath;

        private Thread listeningThread;
        private volatile bool listening;

        public ObvolixSerialPort(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits, Handshake handshake,
                                 int readTimeout, int writeTimeout, int openMaxTries, string logFilePath)
        {
            serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            serialPort.Handshake = handshake;
            serialPort.ReadTimeout = readTimeout;
            serialPort.WriteTimeout = writeTimeout;
            this.openMaxTries = openMaxTries;
            this.logFilePath = logFilePath;
        }

        /// <summary>
        /// Opens the port with up to openMaxTries tries, logging each failed one; false when
        /// every try failed.
        /// </summary>
        public bool StartUART()
        {
            for (int tryNumber = 1; tryNumber <= openMaxTries; tryNumber++)
            {
                try
                {
                    serialPort.Open();
                    return true;
                }
                catch (Exception e)
                {
                    AppendLineToLog($"ObvolixSerialPort: try {tryNumber} of {openMaxTries} to open the serial port {serialPort.PortName} failed: {e.GetType()}: {e.Message}");
                }
            }
            return false;
        }

        public void StartListeningForPayload()
        {
            incomingSerialData_payloadIndex = 0;
            listening = true;
            // Mono never raises SerialPort.DataReceived, so the bytes are read on a thread.
            listeningThread = new Thread(ListenForPayload) { IsBackground = true };
            listeningThread.Start();
        }

        /// <summary>
        /// Once this returns, the payload and its count no longer change.
        /// </summary>
        public void StopListeningForPayload()
        {
            listening = false;
            listeningThread?.Join();
            listeningThread = null;
        }

        public void WriteArrayToSerialPort(byte[] bytesToWrite)
        {
            serialPort.Write(bytesToWrite, 0, bytesToWrite.Length);
        }

        public void Close()
        {
            StopListeningForPayload();
            serialPort.Close();
        }

        private void ListenForPayload()
        {
            byte[] received = new byte[64];
            while (listening)
            {
                int count;
                try
                {
                    count = serialPort.Read(received, 0, received.Length);
                }
                catch (TimeoutException)
                {
                    // ReadTimeout only brings the read back so that the loop sees a stop
                    continue;
                }
                if (incomingSerialData_payloadIndex + count > incomingSerialData_payload.Length)
                {
                    Array.Resize(ref incomingSerialData_payload, 2 * (incomingSerialData_payloadIndex + count));
                }
                Array.Copy(received, 0, incomingSerialData_payload, incomingSerialData_payloadIndex, count);
                incomingSerialData_payloadIndex += count;
            }
        }

        private void AppendLineToLog(string lineToAppend)
        {
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            File.AppendAllLines(logFilePath, new string[] { "[" + timestamp + " (GMT)] " + lineToAppend });
        }
    }
}

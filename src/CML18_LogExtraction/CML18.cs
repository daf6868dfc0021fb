using System;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Threading;

namespace CML18_LogExtraction {

    /// <summary>
    /// Logbook transmission for CML18-Devices
    /// </summary>
    internal class CML18 {
        // the available types of logfiles for the CML18-Devices
        public enum CML18FileTypes {
            /// <summary>
            /// The numeric value is sent as the last byte of the start request, so these values
            /// must not be renumbered.
            /// </summary>
            GrabSampleLog = 0,
            ContinuousLog = 1
        }

        #region event and delegate definition

        // initialize the event and delegate for the progress bar
        public delegate void statusDelegate(int percent, string message);
        /// <summary>
        /// Percent -1 marks a progress update that carries no percentage; the console handler
        /// rewrites the same line for it.
        /// </summary>
        public event statusDelegate StatusEvent;
        private void RaiseStatusEvent(int percent, string message) {
            StatusEvent?.Invoke(percent, message);
        }

        // initialize the event and delegate for the end of the transmission
        public delegate void transferFinished(bool withErrors, string message);
        public event transferFinished TransferFinishedEvent;
        private void RaiseTransferFinishedEvent(bool withErrors, string message = "") {
            TransferFinishedEvent?.Invoke(withErrors, message);
        }

        #endregion

        #region variable definition

        private SerialPort _serialPort; // the serial port
        private Thread _readThread; // the read thread

        private bool _run; // is true when the read thread is running
        private XModem _protocol; // the XModem object

        private BinaryWriter tmpFile; // the temporary file for the received logbook
        private string filename; // the filename of the temporary file

        private int _bytesReceived; // the bytes already received
        private CML18FileTypes _current_logFile; // the logfile which is currently tranmitted

        private string _destinationPath; // the path where the logbook should be saved after reception
        private bool _extractionFailed; // is true when the received ZIP file could not be extracted

        #endregion

        #region property definition

        // some additional parameters of the communication
        public string DestinationPath {
            set => _destinationPath = value;
        }

        private string _comPort;

        public string ComPort {
            get => _comPort; 
            // Setting a new port drops the open SerialPort, so the next configure call builds one
            // for the new port name.
            set {
                _comPort = value; 
                if (_serialPort != null) {
                    _serialPort.Close();
                    _serialPort.Dispose();
                    _serialPort = null;
                }
            }
        }

        // the *IsRunning* variable
        public bool IsRunning => _run;

        #endregion

        #region initialization

        /// <summary>
        /// The constructor of CML18 for initialization with existing port name
        /// </summary>
        /// <param name="comPort">the COM port</param>
        /// <param name="destinationPath">the path for the downloaded log book</param>
        public CML18(string comPort, string destinationPath) {
            _comPort = comPort;
            _run = false;

            // The protocol reads and writes only through these callbacks, so it never touches the
            // serial port directly.
            _protocol = new XModem {
                ReceiveBytes = ReadBytes, 
                SendByte = WriteByte
            };

            _protocol.ReceivingStartedEvent += StartOfPacket;
            _protocol.ReceivingStoppedEvent += EndOfFile;
            _protocol.PacketReceivedEvent += PacketReceived;

            _destinationPath = destinationPath;

            _bytesReceived = 0; // initialize the received bytes to 0
        }

        #endregion

        #region control and read functions

        /// <summary>
        /// Finish all running operations
        /// </summary>
        public void Close() {
            // Does nothing unless a transfer is running, so calling it twice or before any
            // transfer is harmless.
            if (!_run) {
                return;
            }

            // The read thread is joined first so it is no longer using the port or the temporary
            // file when they are closed.
            StopXModem(); // stop the read thread
            _serialPort.Close(); // close the serial port
            _serialPort.Dispose();
            if (tmpFile != null) {
                tmpFile.Close();
                tmpFile = null;
            }
        }

        // *read the data from the device* and store it to a file
        public void ReadFile(CML18FileTypes logFile) {
            _current_logFile = logFile;
            RaiseStatusEvent(0, "Closing last transmission");
            // Any earlier transfer is ended before a new one starts, since both would share the
            // port and the temporary file.
            Close();
            StartXModem();
        }

        #endregion

        #region communication functions

        // initialize the serial port for the CML18 communication
        private void ConfigureMemosensCommunication() {
            if (_serialPort == null) { _serialPort = new SerialPort(_comPort); }

            // Request mode uses even parity with RTS off and a 5 s read timeout; XModem mode
            // differs only in parity, RTS and timeout.
            _serialPort.BaudRate = 9600;
            _serialPort.Parity = Parity.Even;
            _serialPort.StopBits = StopBits.One;
            _serialPort.DataBits = 8;
            _serialPort.Handshake = Handshake.None;
            _serialPort.RtsEnable = false;
            _serialPort.ReadTimeout = 5000;
            _serialPort.WriteTimeout = 1000;

            if (!_serialPort.IsOpen) {
                _serialPort.Open();
            }
        }

        // initialize the serial port for the XModem communication
        private void ConfigureDataCommunication() {
            if (_serialPort == null) { _serialPort = new SerialPort(_comPort); }

            _serialPort.BaudRate = 9600;
            _serialPort.Parity = Parity.None;
            _serialPort.StopBits = StopBits.One;
            _serialPort.DataBits = 8;
            _serialPort.Handshake = Handshake.None;
            _serialPort.RtsEnable = true;
            _serialPort.ReadTimeout = 1000;
            _serialPort.WriteTimeout = 1000;

            if (!_serialPort.IsOpen) {
                _serialPort.Open();
            }
        }

        // start the xmodem receiption
        private void StartXModem() {
            // Any earlier read thread is joined before a new one starts, so only one thread ever
            // reads the port.
            StopXModem();
            _readThread = new Thread(ReadFromDevice);
            // Set before the thread starts, because the retry loop and the XModem loop both stop
            // as soon as it is false.
            _run = true;
            _extractionFailed = false;
            try {
                ConfigureDataCommunication();
                _protocol.Reset();
                _readThread.Start();
            } catch (Exception) {
                // If the port cannot be opened, the thread never starts, and this event is the
                // only report of the failure.
                _run = false;
                RaiseTransferFinishedEvent(true, "Error while opening the Serial port." );
            }
        }

        // stop the xmodem receiption
        private void StopXModem() {
            if (_readThread == null) {
                return;
            }

            _run = false;
            if (!_readThread.IsAlive) {
                return;
            }

            _readThread.Join();
            _readThread = null;
        }
        #endregion

        /// <summary>
        /// Function for **reading data from the devices**
        /// </summary>
        private void ReadFromDevice() {
            var err = true;
            try {
                ConfigureMemosensCommunication(); // configure the communication in "CML18-Mode"

                // Up to 10 requests are sent. err becomes false once the device answers, and that
                // ends the loop.
                for (var i = 0; i < 10 && err && _run; i++) {
                    // for the maximum of 10 tries (or until the device answers) 
                    RaiseStatusEvent(50, $"Sending request to device ({i}) ...");
                    SendStartMessage(); // send the request to the device
                    err = !IsResponseAvailable(); // check if the device has answered
                }

                // Start the file transmission
                ConfigureDataCommunication(); // configure the communication for XModem transmission
                // A short pause after switching to XModem settings, before the first 'C' is sent.
                Thread.Sleep(100);
                RaiseStatusEvent(75, "Wait for response of device...");
                // Runs until the XModem machine gives up, EndOfFile clears _run after a good EOT,
                // or Close clears it.
                while (!err && _run) {
                    if (!_protocol.TriggerStatemachine()) {
                        break;
                    }
                }

                _run = false;

                _serialPort.Close(); // close the serial port
                _serialPort.Dispose();
                // Any protocol error, or no answer to the request, counts as failure.
                if (_protocol.NumErrors > 0 || err) {
                    RaiseTransferFinishedEvent(true,"Error during communication."); // Create an end of transmission event
                } else if (!_extractionFailed) { // EndOfFile has already reported a failed extraction
                    RaiseTransferFinishedEvent(false); // Create an end of transmission event
                }
            } catch (Exception) {
                RaiseTransferFinishedEvent(true); // Create an end of transmission event
            }
        }

        // Send the *start message* to the device
        private void SendStartMessage() {
            // Convert the enum value to a byte
            var logValue = (byte) _current_logFile;

            // Discards up to three times, waiting 190 ms each time, until the line has been quiet
            // for one whole wait.
            for (var i = 0; i < 3; i++) {
                _serialPort.DiscardInBuffer();
                Thread.Sleep(190);
                if (_serialPort.BytesToRead == 0) {
                    break;
                }
            }

            // Create the message as a byte array
            var msg = new byte[] {0x52, 0x53, (byte)'4', (byte)'8', (byte)'5', (byte)'X', logValue};

            // Send it to the device
            _serialPort.Write(msg,0,msg.Length);
        }

        // This function checks if the devices has answered with something
        private bool IsResponseAvailable() {
            // The device has 2 s to answer. The answer is only checked for presence, and it is
            // then discarded.
            Thread.Sleep(2000);
            var answered = _serialPort.BytesToRead > 0;

            _serialPort.DiscardInBuffer();

            return answered;
        }

        // This function is called whenever a XModem packet is received
        private void PacketReceived(int number, byte[] data) {
            // Calculate the received bytes
            _bytesReceived += data.Length;
            RaiseStatusEvent(-1, $"{_bytesReceived} Bytes received.");

            tmpFile.Write(data, 0, data.Length); // write the received block to a temporary file
        }

        // This function is called whenever a XModem package is starting
        private void StartOfPacket() {
            // The started event fires on every packet, but the temporary file is created only for
            // the first one.
            if (tmpFile != null) {
                return;
            }

            RaiseStatusEvent(-1, "Receiving logbook...");

            // Create a filename for temporary file
            filename = Path.GetTempFileName();
            // GetTempFileName creates an empty file, so it is renamed rather than merely given a
            // new name.
            var zipFilename = Path.ChangeExtension(filename, ".zip");
            File.Move(filename, zipFilename); // rename the file s.t. it contains an zip-extension
            filename = zipFilename;

            // Create the file as binary
            tmpFile = new BinaryWriter(File.Create(filename));

            _bytesReceived = 0; // initialize the received bytes to 0
        }

        private void EndOfFile(bool error) { // XModem packet is over
            if (tmpFile != null) {
                tmpFile.Close(); // close the temporary file
                tmpFile = null;
            }

            if (!error) {
                // Stops the XModem loop in ReadFromDevice after the ACK to EOT.
                _run = false; // set the read thread to stop

                // open the created Zip file
                // and extract it
                try {
                    using var zip = ZipFile.Open(filename, ZipArchiveMode.Read);
                    // The trailing separator makes the prefix test reject sibling folders. For
                    // example, with path "C:\out", a target "C:\outx\a" does not start with
                    // "C:\out\".
                    var basePath = Path.GetFullPath(_destinationPath + Path.DirectorySeparatorChar);
                    foreach (var entry in zip.Entries) {
                        // FullName may contain "..". GetFullPath resolves it, so the prefix check
                        // below sees the real target.
                        var targetPath = Path.GetFullPath(_destinationPath + Path.DirectorySeparatorChar + entry.FullName);
                        if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) {
                            throw new IOException("ZIP entry is outside of the destination path.");
                        }
                        entry.ExtractToFile(targetPath, true);
                    }
                } catch (Exception) {
                    _extractionFailed = true;
                    RaiseTransferFinishedEvent(true, "Error during ZIP-file extraction.");
                }
            }
        }

        // Functions for *reading or writing from or to the serial port*
        private void ReadBytes(byte[] buffer, int offset, int numberOfBytes) {
            var timeout = 0;

            while (_serialPort.BytesToRead < numberOfBytes) {
                Thread.Sleep(1); // Wait for the needed bytes to arrive
                // Waits about 5000 polls of at least 1 ms each. The TimeoutException is what the
                // XModem machine counts as a timeout.
                if (timeout++ > 5000) {
                    throw new TimeoutException();
                }
            }

            _serialPort.Read(buffer, offset, numberOfBytes);
        }

        private void WriteByte(byte b) {
            // Every byte sent is delayed by 10 ms.
            Thread.Sleep(10);
            var buffer = new byte[] {b}; // copy the byte to an array
            _serialPort.Write(buffer, 0, 1); // Write the byte
        }
    }
}

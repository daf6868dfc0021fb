/*
 * Runs the tool from the command line: it attaches to the parent console, reads the /p, /d and /l
 * options, checks the port, the logbook name and the destination folder, then starts a CML18
 * download. Every failed check and the end of the transfer call CloseProgram, which ends the
 * process with an ErrorCodes value, so no later step runs. Run returns right after starting the
 * download, and the process is ended from the TransferFinished handler.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CML18_LogExtraction {
    /// <summary>
    /// Structure for the execution of this program with command line arguments
    /// </summary>
    internal class CommandLineExecution {
        /// <summary>
        /// Filled by ParseArguments. An option left out keeps the empty string, which each check
        /// treats as invalid.
        /// </summary>
        private static string comPort = string.Empty;
        private static string destinationPath = string.Empty;
        private static string logbook = string.Empty;

        /// <summary>
        /// Cast to int and passed to Environment.Exit, so a calling script sees 0 on success and a
        /// negative number for the stage that failed, e.g. -2 for an unknown logbook name.
        /// </summary>
        public enum ErrorCodes {
            NoError = 0,
            SerialPortError = -1,
            LogbookError = -2,
            DestinationPathError = -3,
            CommuicationError = -4
        }

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool AttachConsole(int processId);

        [DllImport("Kernel32.dll", ExactSpelling = true, SetLastError = true)]
        public static extern bool FreeConsole();

        /// <summary>
        /// This function parses and executes command line arguments
        /// </summary>
        /// <param name="args"></param>
        public static void Run(string[] args) {
            // -1 attaches to the console of the parent process, so Console output reaches the
            // shell that started the program.
            AttachConsole(-1); // attach the console to this program to print the messages

            Console.WriteLine();
            Console.WriteLine("*** CML_LogExtraction ***");

            ParseArguments(args); // parse the given arguments
            CheckSerialPort(); // Check if the given port exists
            var cl18Type = GetAndCheckLogBook(); // check the logbook identifier
            CheckOrCreateDirectory(); // check the destination path exists or can be reached

            var cml18 = new CML18(comPort, destinationPath);

            // Create the events
            cml18.StatusEvent += StatusUpdate;
            // TransferFinished ends the process. It is raised on the CML18 read thread, or on this
            // thread when the serial port cannot be opened.
            cml18.TransferFinishedEvent += TransferFinished;

            // start the transmission
            cml18.ReadFile(cl18Type);
        }

        /// <summary>
        /// Works in two passes. The first reacts to /h or /lp anywhere in the list and exits on
        /// whichever comes first. Only after that are option-value pairs read.
        /// </summary>
        private static void ParseArguments(string[] args) {
            // Check for the help
            foreach (var aktArg in args) {
                if (aktArg == "/h") {
                    Console.WriteLine("Usage: CML18_LogExtraction [options]");
                    Console.WriteLine("/p port\t\t\t\tThe COM port to use");
                    Console.WriteLine("/lp\t\t\t\tList all available COM ports");
                    Console.WriteLine("/d path\t\t\t\tThe destination path of the logbooks");
                    Console.WriteLine("/l [continuous/grabsample]\tThe logbook to extract");
                    Console.WriteLine("/h \t\t\t\tPrint this help");

                    CloseProgram(ErrorCodes.NoError);
                }

                if (aktArg != "/lp") {
                    continue;
                }

                Console.WriteLine("Available ports:");
                foreach (var port in SystemInformation.SystemComPorts) { 
                    Console.WriteLine("\t- " + port);
                }

                CloseProgram(ErrorCodes.NoError);
            }

            // Check the others
            for (var i = 0; i < args.Length - 1; i++) {
                // Stopping one short of the end makes sure args[++i] always exists. A trailing
                // flag with no value is ignored, and a repeated flag keeps its last value, e.g. /p
                // COM3 /l Continuous gives COM3 and continuous.
                switch (args[i]) {
                    case "/p":
                        comPort = args[++i];
                        break;
                    case "/d":
                        destinationPath = args[++i];
                        break;
                    case "/l":
                        logbook = args[++i].ToLower();
                        break;
                }
            }
        }

        private static void CheckSerialPort() {
            // Only ports that SystemComPorts reports for the expected USB device pass, compared
            // exactly, so a missing /p or another device's port exits with SerialPortError.
            if (!SystemInformation.SystemComPorts.Contains(comPort)) {
                Console.WriteLine("COM Port is not available: {0}", comPort);
                Console.WriteLine("Available Ports:");
                foreach (var port in SystemInformation.SystemComPorts) { 
                    Console.WriteLine("\t- {0}", port );
                }

                CloseProgram(ErrorCodes.SerialPortError);
            }
        }

        private static CML18.CML18FileTypes GetAndCheckLogBook() {
            // This initial value is only returned after a match, because the default case exits. A
            // missing /l leaves logbook empty and ends here with LogbookError.
            var cl18Type = CML18.CML18FileTypes.ContinuousLog;
            switch (logbook) {
                case "continuous":
                    cl18Type = CML18.CML18FileTypes.ContinuousLog;
                    break;
                case "grabsample":
                    cl18Type = CML18.CML18FileTypes.GrabSampleLog;
                    break;
                default:
                    Console.WriteLine("Logbook is not available: {0}", logbook);
                    Console.WriteLine("Available logbooks:");
                    Console.WriteLine("\t- continuous");
                    Console.WriteLine("\t- grabsample");

                    CloseProgram(ErrorCodes.LogbookError);
                    break;
            }

            return cl18Type;
        }

        private static void CheckOrCreateDirectory() {
            if (destinationPath == string.Empty) {
                Console.WriteLine("Destination path is not available.");

                CloseProgram(ErrorCodes.DestinationPathError);
            }

            // An existing folder is used as is. Otherwise CreateDirectory also builds any missing
            // parent folders.
            if (Directory.Exists(destinationPath)) {
                return;
            }

            // Create the destination path
            try {
                Directory.CreateDirectory(destinationPath);
            } catch (Exception e) {
                Console.WriteLine("Error creating the directory: {0}", e.Message );

                CloseProgram(ErrorCodes.DestinationPathError);
            }
        }

        #region CML_18 Events

        /// <summary>
        /// Exits the whole process, so no later event from CML18 is handled.
        /// </summary>
        private static void TransferFinished(bool withErrors, string message) {
            if (!withErrors) {
                Console.WriteLine("The transfer finished.");
                CloseProgram(ErrorCodes.NoError);
            } else {
                Console.WriteLine("An error occurred during the file transfer:");
                Console.WriteLine("\t" + message );
                CloseProgram(ErrorCodes.CommuicationError); }
        }

        private static void StatusUpdate(int percent, string message) {
            // A negative percent marks running counters such as the received byte count. The \r
            // returns to the start of the line, so each update overwrites the previous one.
            if (percent < 0) {
                Console.Write("\r" + message);
            } else {
                Console.WriteLine(message);
            }
        }

        #endregion

        /// <summary>
        /// Close the program
        /// </summary>
        /// <param name="errorcode">the return value of the application</param>
        private static void CloseProgram(ErrorCodes errorcode) {
            FreeConsole(); // close the console
            SendKeys.SendWait("{ENTER}");

            Environment.Exit((int) errorcode); // close the program
        }
    }
}

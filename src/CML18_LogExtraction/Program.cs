using System;

namespace CML18_LogExtraction {
    /// <summary>
    /// Main program of this tool
    /// </summary>
    internal class Program { 

        /// <summary>
        /// Main function of the program
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        private static void Main(string[] args) {
            // Any command-line argument selects console mode; no arguments at all opens the
            // window.
            if (args.Length != 0) {
                CommandLineExecution.Run(args);
            } else {
                RunApplication();
            }
        }

        private static void RunApplication() {
            var app = new App();
            app.Run(new MainWindow());
        }
    }
}

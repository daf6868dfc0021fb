using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CML18_LogExtraction.Tests {
    /// <summary>
    /// A temporary folder with made-up logbooks and the Meter stand-in serving them on COM7. The
    /// program runs from this folder as a process, as ./start.sh starts it.
    /// </summary>
    public sealed class MeterFolder : IDisposable {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly Process _meter;

        public MeterFolder() {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "grabsample.csv"),
                "Time;pH;Temperature\r\n2026-12-01 10:00:00;7.01;21.5\r\n2026-12-01 10:05:00;6.98;21.7\r\n");
            // Several 1024-byte blocks and a short last one
            var rows = new StringBuilder("Time;pH;Temperature\r\n");
            // Each row is 31 bytes and the header 21, so 21 + 200 × 31 = 6221 bytes: six full
            // 1024-byte blocks and 77 bytes left over.
            for (var i = 0; i < 200; i++) {
                rows.Append($"2026-12-01 {i / 60:00}:{i % 60:00}:00;7.{i % 13:00};21.{i % 7}\r\n");
            }
            File.WriteAllText(Path.Combine(Folder, "continuous.csv"), rows.ToString());
            _meter = Start("Meter.exe", "COM7 grabsample.csv continuous.csv");
            // Run must not start before Meter.exe has written this file. The wait has no time
            // limit.
            while (!File.Exists(Path.Combine(Folder, "COM7.Win32_PnPEntity"))) {
                Thread.Sleep(50);
            }
        }

        public (int ExitCode, string Output) Run(string arguments) {
            using (var program = Start("CML18_LogExtraction.exe", arguments)) {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking
                // both processes.
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, output);
            }
        }

        public void StopMeter() {
            // Dispose calls this again, and a test may already have stopped the meter.
            if (!_meter.HasExited) {
                _meter.Kill();
                _meter.WaitForExit();
            }
        }

        public void Dispose() {
            StopMeter();
            Directory.Delete(Folder, true);
        }

        private Process Start(string exe, string arguments) {
            return Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe)}\" {arguments}") {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
        }
    }
}

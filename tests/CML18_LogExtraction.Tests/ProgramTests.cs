using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

// One Meter at a time: a stopped Meter's pseudo terminal may be handed to the next one, which would
// bring its dead link back to life.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CML18_LogExtraction.Tests {
    /// <summary>
    /// The console jobs, each run as the built program against the Meter stand-in.
    /// </summary>
    public class ProgramTests : IClassFixture<MeterFolder> {
        private readonly MeterFolder _meter;

        public ProgramTests(MeterFolder meter) {
            _meter = meter;
        }

        [Fact]
        public void HelpPrintsTheUsage() {
            var (exitCode, output) = _meter.Run("/h");

            Assert.Equal(0, exitCode);
            Assert.Contains("Usage: CML18_LogExtraction [options]", output);
        }

        [Fact]
        public void ListPortsShowsTheMetersPort() {
            var (exitCode, output) = _meter.Run("/lp");

            Assert.Equal(0, exitCode);
            Assert.Contains("\t- COM7", output);
        }

        [Theory]
        [InlineData("continuous", "continuous.csv")]
        [InlineData("grabsample", "grabsample.csv")]
        public void DownloadExtractsTheLogbook(string logbook, string file) {
            var (exitCode, output) = _meter.Run($"/p COM7 /d logs-{logbook} /l {logbook}");

            Assert.Equal(0, exitCode);
            Assert.Contains("The transfer finished.", output);
            Assert.Equal(File.ReadAllBytes(Path.Combine(_meter.Folder, file)),
                File.ReadAllBytes(Path.Combine(_meter.Folder, $"logs-{logbook}", file)));
        }

        // The window's path: one CML18 whose finish event is the only report of a transfer.
        [Fact]
        public void AFailedExtractionIsTheOnlyFinishReport() {
            var destination = Path.Combine(_meter.Folder, "logs-failed");
            Directory.CreateDirectory(Path.Combine(destination, "grabsample.csv")); // a folder in the file's place
            var reports = new List<(bool WithErrors, string Message)>();
            var cml18 = new CML18(Path.Combine(_meter.Folder, "COM7"), destination);
            cml18.TransferFinishedEvent += (withErrors, message) => reports.Add((withErrors, message));

            cml18.ReadFile(CML18.CML18FileTypes.GrabSampleLog);
            while (cml18.IsRunning) {
                Thread.Sleep(50);
            }
            Thread.Sleep(500); // the read thread closes the port and reports after IsRunning ends

            Assert.Equal(new[] { (true, "Error during ZIP-file extraction.") }, reports);
        }

        [Theory]
        [InlineData("/p COM9 /d logs /l continuous", 255)] // SerialPortError
        [InlineData("/p COM7 /d logs /l daily", 254)] // LogbookError
        [InlineData("/p COM7 /l continuous", 253)] // DestinationPathError
        public void ArgumentErrorsExitWithTheirCode(string arguments, int expectedExitCode) {
            Assert.Equal(expectedExitCode, _meter.Run(arguments).ExitCode);
        }
    }

    public class FailedTransferTests {
        [Fact]
        public void AStoppedMeterEndsWithACommunicationError() {
            using (var meter = new MeterFolder()) {
                meter.StopMeter(); // its port stays listed, but the link is dead

                var (exitCode, output) = meter.Run("/p COM7 /d logs /l continuous");

                Assert.Equal(252, exitCode);
                Assert.Contains("An error occurred during the file transfer", output);
            }
        }
    }
}

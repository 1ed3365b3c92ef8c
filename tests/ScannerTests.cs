/*
 * Runs the built Scanner.dll as a child process in a throwaway folder, where a COM4 file stands in
 * for the dongle, and checks what it prints and logs. Each test first sets up COM4 (filled with
 * lines, absent, or empty). Run then passes every output line to a predicate, which can change
 * COM4 or end the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ApiExamples.Scanner.Tests
{
    /// <summary>
    /// Runs the built scanner as its users do, in a fresh folder that holds the dongle's COM4 file
    /// </summary>
    public class ScannerTests : IDisposable
    {
        private const string CONNECT_LINE = "Connecting to the dongle at COM4 ...";
        private const string START_LINE = "Start scan ...";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, which
        /// Dispose deletes.
        /// </summary>
        private readonly string m_folder = Directory.CreateTempSubdirectory().FullName;

        private string Com4 { get { return Path.Combine(m_folder, "COM4"); } }
        /// <summary>
        /// Path.Combine returns its second argument unchanged when that argument is rooted, so on a
        /// platform that treats it as rooted the log lies outside m_folder.
        /// </summary>
        private string LogFile { get { return Path.Combine(m_folder, @"C:\Users\Sam Taylor\Documents\BLEData.txt"); } }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void LogsAndPrintsTheWatchedDevicesReadings()
        {
            // The first and third lines share a peer address, yet only two readings are expected
            // from these three lines before the appended one.
            File.WriteAllText(Com4, "000500000100 02010605FF31010400\n000500000200 02010605FF31010180\n000500000100 02010605FF31010180\n");

            // The reading appended while it runs is awaited too, so that the log file holds the ones before it
            var (output, _) = Run(line =>
            {
                // Appending while the scanner runs checks that a later scan picks up new lines.
                if (line.EndsWith(", 0.375"))
                    File.AppendAllText(Com4, "000500000100 02010605FF31010200\n");
                return line.EndsWith(", 0.5");
            });

            Assert.Equal(5, output.Count);
            Assert.Equal(new[] { CONNECT_LINE, START_LINE }, output.GetRange(0, 2));
            Assert.Matches(@"^\d+, 1$", output[2]);
            Assert.Matches(@"^\d+, 0\.375$", output[3]);
            Assert.Matches(@"^\d+, 0\.5$", output[4]);

            string[] log = File.ReadAllLines(LogFile);
            Assert.Equal("BLE Advertisement Data", log[0]);
            Assert.Matches(@"^\d+, 1$", log[1]);
            Assert.Matches(@"^\d+, 0\.375$", log[2]);
        }

        [Fact]
        public void EndsWithTheErrorWhenNoDongleIsFound()
        {
            (List<string> output, int exitCode) = Run(line => false);

            // With no COM4 the scanner must stop by itself, since this predicate never ends the
            // run.
            Assert.Equal(0, exitCode);
            Assert.Equal(2, output.Count);
            Assert.Equal(CONNECT_LINE, output[0]);
            Assert.Contains("COM4", output[1]);
            Assert.False(File.Exists(LogFile));
        }

        [Fact]
        public void EndsWithTheErrorWhenTheDongleIsUnplugged()
        {
            // An empty COM4 lets connecting succeed, and deleting it after scanning starts makes a
            // later scan find it gone.
            File.WriteAllText(Com4, "");

            (List<string> output, int exitCode) = Run(line =>
            {
                if (line == START_LINE)
                    File.Delete(Com4);
                return false;
            });

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { CONNECT_LINE, START_LINE }, output.GetRange(0, 2));
            Assert.Contains("unplugged", output[2]);
        }

        /// <summary>
        /// Starts Scanner.dll and reads its output a line at a time until stop says so (then the
        /// process is killed) or the process ends; a process that hangs is killed after 30 s
        /// </summary>
        private (List<string>, int) Run(Func<string, bool> stop)
        {
            List<string> output = new List<string>();
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Scanner.dll"))
            {
                WorkingDirectory = m_folder,
                RedirectStandardOutput = true
            };

            using (Process process = Process.Start(start))
            using (new Timer(_ => process.Kill(true), null, 30000, Timeout.Infinite))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    output.Add(line);
                    if (stop(line))
                    {
                        process.Kill(true);
                        break;
                    }
                }
                // Needed after a kill too, since ExitCode throws until the process has exited.
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }
    }
}

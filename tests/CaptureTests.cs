/*
 * End-to-end tests that start the built console app in a fresh temporary folder inside a
 * pseudo-terminal, optionally after a bash stub given a samples file. A background thread reads
 * the screen and fills a shared line set under a lock. Shows and Lines query that set, and WaitFor
 * polls them before any typing. Capture waits for the byte count to reach two per sample, types e,
 * expects exit code zero and returns the one CSV left in the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Console_App.Tests
{
    // Runs the built program as a user does: in a folder of its own, inside a pseudo-terminal,
    // typing only once the screen shows what the program waits for.
    sealed class Run : IDisposable
    {
        readonly Process program;
        readonly Process device;
        /// <summary>
        /// Being a set, repeated screen lines are kept once, while Count grows on every line read,
        /// repeats included.
        /// </summary>
        readonly HashSet<string> lines = new HashSet<string>();
        public int Count;

        public Run(string folder, IEnumerable<string> samples = null)
        {
            if (samples != null)
            {
                File.WriteAllLines(Path.Combine(folder, "samples.txt"), samples);
                // Path climbs four levels from the test build output to the stubs folder.
                string stub = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/device");
                device = Start("bash", folder, stub, "samples.txt");
                // The app is started only once COM19 exists in the folder, so it does not start
                // before the port is there.
                WaitFor(() => File.Exists(Path.Combine(folder, "COM19")));
            }
            string app = Path.Combine(AppContext.BaseDirectory, "Console_App.dll");
            // The script -e option passes on the child's exit code, which lets Exit check the
            // app's own code; the typescript goes to /dev/null.
            program = Start("script", folder, "-qec", "dotnet " + app, "/dev/null");
            new Thread(() =>
            {
                string line;
                while ((line = program.StandardOutput.ReadLine()) != null)
                {
                    lock (lines)
                    {
                        lines.Add(line);
                        Count++;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        static Process Start(string file, string folder, params string[] args)
        {
            var info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = folder,
                RedirectStandardInput = file == "script",
                RedirectStandardOutput = file == "script",
            };
            info.Environment["TERM"] = "xterm";
            return Process.Start(info);
        }

        public bool Shows(string end)
        {
            lock (lines)
            {
                // Matches only the end of a line, so any text before the awaited part is ignored.
                return lines.Any(line => line.EndsWith(end));
            }
        }

        public IEnumerable<string> Lines(string part)
        {
            lock (lines)
            {
                // ToList copies inside the lock, so callers get a snapshot while the reader thread
                // keeps adding.
                return lines.Where(line => line.Contains(part)).ToList();
            }
        }

        public void WaitFor(Func<bool> seen)
        {
            var clock = Stopwatch.StartNew();
            while (!seen())
            {
                // Polls every 50 ms and fails the test once 60 seconds pass.
                Assert.True(clock.Elapsed.TotalSeconds < 60, "the screen never showed what was awaited");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// With end set to "", the line stays half typed.
        /// </summary>
        public void Type(string line, string end = "\n")
        {
            program.StandardInput.Write(line + end);
            program.StandardInput.Flush();
        }

        public int Exit()
        {
            Assert.True(program.WaitForExit(60000), "the program did not end");
            return program.ExitCode;
        }

        public void Dispose()
        {
            foreach (var process in new[] { program, device })
            {
                // Kill(true) ends the whole tree, so dotnet under script also stops.
                if (process != null && !process.HasExited) process.Kill(true);
            }
        }
    }

    public class CaptureTests
    {
        static string[] Capture(string[] samples, bool typing = false)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            using (var run = new Run(folder, samples))
            {
                if (typing)
                {
                    // A line half typed holds the main loop in ReadLine while more bytes than the
                    // ring buffer holds arrive.
                    run.WaitFor(() => run.Shows("Port: True"));
                    run.Type("x", "");
                    Thread.Sleep(10000);
                    run.Type("");
                }
                // With five samples, this waits for "Number of received bytes: 10".
                run.WaitFor(() => run.Shows("Number of received bytes: " + 2 * samples.Length));
                Assert.True(run.Shows("Port: True"));
                run.Type("e");
                Assert.Equal(0, run.Exit());
            }
            // Single fails unless the run left exactly one CSV.
            return File.ReadAllLines(Directory.GetFiles(folder, "*.csv").Single());
        }

        [Fact]
        public void SavesEachReceivedPairAsARow()
        {
            string[] samples = { "17;1;298", "0;0;0", "31;1;1023", "31;0;1", "0;1;512" };
            Assert.Equal(samples, Capture(samples));
        }

        [Fact]
        public void SavesBytesPastTheRingBuffersEndInOrder()
        {
            // Each row cycles its fields, e.g. i = 1057 gives "1;1;33".
            string[] samples = Enumerable.Range(0, 3000).Select(i => $"{i % 32};{i / 32 % 2};{i % 1024}").ToArray();
            Assert.Equal(samples, Capture(samples));
            Assert.Equal(samples, Capture(samples, true));
        }

        [Fact]
        public void WithoutDeviceGoesOnUntilEIsTyped()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            using (var run = new Run(folder))
            {
                run.WaitFor(() => run.Shows("Number of received bytes: 0"));
                Assert.True(run.Shows("Port Error!!!"));
                run.Type("x");
                run.WaitFor(() => run.Shows("save data: x"));
                int seen = run.Count;
                // More than three new lines after the echo show the loop still running.
                run.WaitFor(() => run.Count > seen + 3);
                run.Type("E");
                Assert.Equal(0, run.Exit());
                Assert.All(run.Lines("Number of received bytes: "), line => Assert.EndsWith(": 0", line));
            }
            string file = Directory.GetFiles(folder).Single();
            // The file name is digits followed by .csv.
            Assert.Matches(@"/\d+\.csv$", file);
            Assert.Empty(File.ReadAllText(file));
        }

        [Fact]
        public void SaysFileErrorWhereNoFileCanBeMade()
        {
            // No file can be created under /proc, so the app reports File Error and ends with code
            // 0 without any typing.
            using (var run = new Run("/proc"))
            {
                run.WaitFor(() => run.Shows("File Error"));
                Assert.Equal(0, run.Exit());
            }
        }
    }
}

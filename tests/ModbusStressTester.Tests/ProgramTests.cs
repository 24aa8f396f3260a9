using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace ModbusStressTester.Tests
{
    // The program as a user starts it, with the device stand-in on a pseudo-terminal of its own.
    internal sealed class Session : IDisposable
    {
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly Process _program;

        public Session(string readOnlyRegisters = "", string serialPorts = null)
        {
            var port = Path.Combine(_folder.FullName, "tty");
            var socat = new ProcessStartInfo("socat") { WorkingDirectory = AppContext.BaseDirectory };
            socat.ArgumentList.Add("pty,raw,echo=0,link=" + port);
            // TrimEnd drops the trailing space left when no read-only registers are given.
            socat.ArgumentList.Add(("EXEC:dotnet ModbusDevice.dll " + readOnlyRegisters).TrimEnd());
            Device = Process.Start(socat);
            // This waits at most 100 × 50 ms = 5 s for socat to create the link, then starts the
            // program anyway.
            for (int i = 0; i < 100 && !File.Exists(port); i++)
                Thread.Sleep(50);

            var program = new ProcessStartInfo("dotnet", "ModbusStressTester.dll")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            program.Environment["SERIAL_PORTS"] = serialPorts ?? port;
            _program = Process.Start(program);
            // e.Data is null when the output stream closes; storing an empty string keeps every
            // queued line non-null for the Contains check in Sees.
            _program.OutputDataReceived += (sender, e) => _lines.Add(e.Data ?? string.Empty);
            _program.BeginOutputReadLine();
        }

        public Process Device { get; }

        public void Type(params string[] lines)
        {
            foreach (var line in lines)
                _program.StandardInput.WriteLine(line);
        }

        // Reads the output up to the first line holding the text; false when none comes in time.
        public bool Sees(string text, int milliseconds = 30000)
        {
            var stopwatch = Stopwatch.StartNew();
            // The limit covers the whole search, not each line. The clamp matters because any
            // negative timeout other than -1 makes TryTake throw, while 0 just returns false once
            // the queue is empty.
            while (_lines.TryTake(out var line, (int) Math.Max(0, milliseconds - stopwatch.ElapsedMilliseconds)))
            {
                // Every line taken is consumed, so a later Sees only looks at output after this
                // match, and the asserts must follow the program's output order.
                if (line.Contains(text))
                    return true;
            }
            return false;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, which includes the dotnet child that socat
            // executes.
            _program.Kill(true);
            Device.Kill(true);
            _folder.Delete(true);
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void DialogAsksAgainOnBadEntryAndTakesDefaultsOnEmptyLines()
        {
            using var session = new Session();
            session.Type("abc");
            Assert.True(session.Sees("Incorrect value"));
            Assert.True(session.Sees("Enter register address"));
            session.Type("", "", "");
            Assert.True(session.Sees("Press <Enter> for start test..."));
            // A second of silence shows the test waits for the last Enter.
            Assert.False(session.Sees("Try to connect", 1000));
            session.Type("");
            Assert.True(session.Sees("Try to connect"));
        }

        [Fact]
        public void SearchFindsTheDeviceOrSearchesAgainOnEnter()
        {
            using (var session = new Session())
            {
                session.Type("", "", "1", "");
                Assert.True(session.Sees("Compatible modbus device is found!"));
                Assert.True(session.Sees("Device found and connected"));
            }
            using (var session = new Session(serialPorts: "/nonexistent/tty"))
            {
                session.Type("", "", "1", "");
                Assert.True(session.Sees("Port not available"));
                Assert.True(session.Sees("No modbus devices found. Press <Enter> to search again..."));
                session.Type("", "");
                Assert.True(session.Sees("Port not available"));
            }
        }

        // Register 7 is read-only on the device, 20 is not on it; no time for an answer is no response.
        [Theory]
        [InlineData("3", "", 0, 0, 0, 0)]
        [InlineData("20", "", 3, 0, 0, 100)]
        [InlineData("7", "", 0, 3, 0, 100)]
        [InlineData("3", "0", 0, 0, 3, 100)]
        public void StressTestCountsErrorsByKind(string register, string timeOut, int reading, int writing, int noResponse, int percentOfFails)
        {
            using var session = new Session("7");
            session.Type(register, timeOut, "3", "");
            Assert.True(session.Sees(string.Format("Current test: 3 ReadingException: {0} WritingException: {1} Number of DeviceNotFoundException: {2}",
                reading, writing, noResponse)));
            Assert.True(session.Sees(string.Format("Percent of fails: {0}%", percentOfFails)));
        }

        [Fact]
        public void StressTestEndsOnAnotherErrorWithThePercentDone()
        {
            using var session = new Session();
            session.Type("", "", "", "");
            // Killing the device after test 2 has begun makes the error happen in the middle of a
            // run.
            Assert.True(session.Sees("Current test: 2 "));
            session.Device.Kill(true);
            Assert.True(session.Sees("Test is terminated. Reason:"));
            Assert.True(session.Sees("Percent of done:"));
        }

        [Fact]
        public void EnterAfterTheResultStartsTheDialogAgain()
        {
            using var session = new Session();
            session.Type("", "", "1", "");
            Assert.True(session.Sees("Percent of fails: 0%"));
            session.Type("", "20", "", "1", "");
            Assert.True(session.Sees("ModbusStressTester v.1.0.0.0"));
            Assert.True(session.Sees("Device found and connected"));
            Assert.True(session.Sees("Current test: 1 ReadingException: 1"));
        }
    }
}

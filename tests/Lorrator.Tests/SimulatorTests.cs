/*
 * Drives the simulator the way the MODTCP processor does. SimulatorFixture starts the simulator's
 * connection thread once per test class and waits until TCP 10001 accepts. SimulatorClient
 * connects a TcpClientSocket whose callbacks land in a ThreadQueue that only the test thread
 * drains. Each test adds its own device to the DeviceConnectionDataModel singleton and uses the
 * device's serial number as the Modbus unit ID. The test then reads the 123-register image or
 * sends writes. CommandLine options changed by a test are set back before it ends, and two tests
 * run the simulator program under mono to check its help and option errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Helpers;
using Lorrator.Library.Simulator.ProtocolHandlers;
using Lorrator.LPASimulator.DataModel;
using TP.Library.Sockets;
using TP.Library.Sockets.Connection;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;
using Xunit;
using static Lorrator.Library.Hardware.HardwareLayout;

namespace Lorrator.Tests
{
    /// <summary>
    /// Runs the simulator's connection thread (TCP 10001, as the Simulator protocol fixes it) for
    /// the test class; each test adds its own device.
    /// </summary>
    public class SimulatorFixture : IDisposable
    {
        public SimulatorFixture()
        {
            // The thread opens its listener asynchronously, so a fresh connection attempt is made
            // until one succeeds.
            DeviceConnectionDataModel.Instance.DeviceConnectionThread.Start();
            // The listener opens on the simulator's own thread: wait until it takes connections.
            Assert.True(Wait.Until(() =>
            {
                try
                {
                    // Connects and closes at once; a SocketException while nothing listens returns
                    // false, so Wait.Until tries again.
                    using (new System.Net.Sockets.TcpClient("127.0.0.1", 10001)) { }
                    return true;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    return false;
                }
            }, 5000), "the simulator does not listen on 10001");
        }

        public void Dispose()
        {
            // Stops the thread, so the listener on 10001 is not left running past the class.
            DeviceConnectionDataModel.Instance.DeviceConnectionThread.Stop();
        }
    }

    /// <summary>
    /// A client of the simulator as the MODTCP processor is one: a TP TcpClientSocket with the
    /// Simulator protocol handler.
    /// </summary>
    internal class SimulatorClient : IDisposable
    {
        /// <summary>
        /// The adapter posts socket status and received-data messages here; the client reads them
        /// with Dequeue, which the loops treat as null when the queue is empty.
        /// </summary>
        private readonly ThreadQueue<SocketMessage> queue = new ThreadQueue<SocketMessage>();
        private readonly TcpClientSocket socket = new TcpClientSocket();

        public SimulatorClient()
        {
            socket.DataProtocolHandler = new SimulatorProtocolHandler();
            // Set before Connect, so the first status messages already reach the queue.
            socket.CallerIF = new ClientSocketAdapter(queue);
            socket.Connect("127.0.0.1", 10001);
            Assert.True(Wait.Until(() =>
            {
                (queue.Dequeue() as StatusSocketMessage)?.UpdateSocketState();
                // State reads Connected only after the queued status messages have been applied
                // through UpdateSocketState, so each poll dequeues and applies one.
                return socket.State == BaseSocket.ConnectionState.Connected;
            }, 5000), "no connection to the simulator");
        }

        /// <summary>
        /// Sends the request and returns the reply, or null when none comes within 3 s.
        /// </summary>
        public MODBusResponse Send(MODBusRequest request)
        {
            // The first MODBusResponse dequeued is taken whatever its TransactionID, and status or
            // other data messages met on the way are dropped. The tests compare TransactionID
            // themselves.
            socket.Send(request);
            MODBusResponse response = null;
            Wait.Until(() =>
            {
                SocketMessage message;
                while (response == null && (message = queue.Dequeue()) != null)
                {
                    response = (message as DataReceivedSocketMessage)?.ReceivedData as MODBusResponse;
                }
                return response != null;
            }, 3000);
            return response;
        }

        public List<ushort> ReadImage(uint unit)
        {
            // Reads 123 holding registers from 0, which is the whole image.
            var response = Send(new MODBusRequest { Read = true, Type = Function.HoldingRegisters, Start = 0, Quantity = 123, UnitID = (byte)unit });
            Assert.NotNull(response);
            Assert.Equal(123, response.Values.Count);
            return response.Values;
        }

        public void Dispose()
        {
            // Closes the socket, so the simulator sees the connection end before the next test
            // connects.
            socket.Close();
        }
    }

    [Collection("Simulator on TCP 10001")]
    public class SimulatorTests : IClassFixture<SimulatorFixture>
    {
        /// <summary>
        /// Joins two registers with the high word first: 0x0001 at offset and 0x0002 after it give
        /// 0x00010002, which is 65538.
        /// </summary>
        private static uint Value32(List<ushort> image, RegisterOffset offset)
        {
            return ((uint)image[(int)offset] << 16) | image[(int)offset + 1];
        }

        [Fact]
        public void ReadOfTheImageShowsVersionSerialNumberAndTestNumberWhereTheLayoutPutsThem()
        {
            // A device begun part-way into its first test (-start) shows that test from the first read.
            Assert.True(Lorrator.LPASimulator.CommandLine.Instance.Parse(new[] { "-start", "80" }));
            // The -start option is set back to 0 right after AddDevice, so devices added later in
            // this class start normally; this device reports test 1 and Testing from its first
            // read.
            uint serialNumber = DeviceConnectionDataModel.Instance.AddDevice(3017, null);
            Assert.True(Lorrator.LPASimulator.CommandLine.Instance.Parse(new[] { "-start", "0" }));
            using (var client = new SimulatorClient())
            {
                // TransactionID 7 is checked below to be echoed in the reply.
                var response = client.Send(new MODBusRequest { TransactionID = 7, Read = true, Type = Function.HoldingRegisters, Start = 0, Quantity = 123, UnitID = (byte)serialNumber });

                Assert.NotNull(response);
                Assert.Equal(7, response.TransactionID);
                Assert.Equal(123, response.Values.Count);
                Assert.Equal(3017, response.Values[(int)RegisterOffset.FirmwareVersion]);
                // SerialNumber and TestNumber each span two registers, so they are read with
                // Value32.
                Assert.Equal(serialNumber, Value32(response.Values, RegisterOffset.SerialNumber));
                Assert.Equal(1u, Value32(response.Values, RegisterOffset.TestNumber));
                Assert.Equal((ushort)Status.Testing, response.Values[(int)RegisterOffset.StatusRegister]);
            }
        }

        [Fact]
        public void TestRunsWithRisingProgressThenShowsANewResultWithTheNextTestNumber()
        {
            uint serialNumber = DeviceConnectionDataModel.Instance.AddDevice(MinimumVersion, null);
            // A 3 s test shows its result for 300 ms.
            DeviceConnectionDataModel.Instance.GetDevice(serialNumber).TestDuration = 3;
            using (var client = new SimulatorClient())
            {
                var progress = new List<ushort>();
                List<ushort> result = null;
                // Six seconds is twice the 3 s test, which leaves room to see both progress and
                // the result.
                var end = DateTime.UtcNow.AddSeconds(6);
                while (result == null && DateTime.UtcNow < end)
                {
                    var image = client.ReadImage(serialNumber);
                    var flags = (StatusFlags)image[(int)RegisterOffset.StatusFlags];
                    if (image[(int)RegisterOffset.StatusRegister] == (ushort)Status.Testing)
                    {
                        // While Testing, ResultNew must stay clear; each progress reading is kept
                        // to prove it rises.
                        Assert.Equal(StatusFlags.None, flags & StatusFlags.ResultNew);
                        progress.Add(image[(int)RegisterOffset.TestCompletionx10]);
                    }
                    else if ((flags & StatusFlags.ResultNew) != 0)
                    {
                        // Only a non-Testing image with ResultNew set counts as the result. A
                        // Ready image without it, before or after the 300 ms, is skipped and
                        // polling goes on.
                        result = image;
                    }
                }

                Assert.NotNull(result);
                Assert.Equal((ushort)Status.Ready, result[(int)RegisterOffset.StatusRegister]);
                Assert.Equal(StatusFlags.ResultValid, (StatusFlags)result[(int)RegisterOffset.StatusFlags] & StatusFlags.ResultValid);
                // The new result carries test number 2, one after the test that just ran.
                Assert.Equal(2u, Value32(result, RegisterOffset.TestNumber));
                uint resultTime = Value32(result, RegisterOffset.TestDateTime);
                // Both values are uint timestamps. The difference must be 0 to 5, and a result
                // stamped after now would wrap to a huge value and fail too.
                Assert.InRange(TimestampHelper.Convert(DateTime.UtcNow) - resultTime, 0u, 5u);
                Assert.True(progress.Count > 1 && progress[progress.Count - 1] > progress[0], "progress did not rise while testing");
            }
        }

        [Fact]
        public void ProgressStopsAtTheMaximumPercentage()
        {
            // CommandLine is a singleton, so the cap is set back to 100 in finally, or later
            // devices in the run would stay capped.
            Assert.True(Lorrator.LPASimulator.CommandLine.Instance.Parse(new[] { "-max", "50" }));
            try
            {
                var device = DeviceConnectionDataModel.Instance.GetDevice(DeviceConnectionDataModel.Instance.AddDevice(MinimumVersion, null));
                // 12 s into the 15 s test is 80 %.
                device.UpdateTestPercentage(12000);

                // The register holds percent x10. Twelve seconds of a 15 s test would be 800, but
                // the 50 % cap gives 500.
                Assert.Equal(500, device.GetRegisterValues()[(int)RegisterOffset.TestCompletionx10]);
            }
            finally
            {
                Assert.True(Lorrator.LPASimulator.CommandLine.Instance.Parse(new[] { "-max", "100" }));
            }
        }

        [Fact]
        public void EveryWriteTheProcessorSendsIsAnswered()
        {
            uint serialNumber = DeviceConnectionDataModel.Instance.AddDevice(MinimumVersion, null);
            using (var client = new SimulatorClient())
            {
                // The SeekEnd command, then the clock (two registers).
                var seekEnd = client.Send(new MODBusRequest { TransactionID = 3, Read = false, Type = Function.HoldingRegisters, Start = 21, Quantity = 1, Values = new List<ushort> { (ushort)Command.SeekEndCmd }, UnitID = (byte)serialNumber });
                // The clock write covers the two registers from CurrentDateTime. Each reply must
                // be a write response that echoes its own TransactionID, 3 for SeekEnd and 4 for
                // the clock.
                var clock = client.Send(new MODBusRequest { TransactionID = 4, Read = false, Type = Function.HoldingRegisters, Start = (ushort)RegisterOffset.CurrentDateTime, Quantity = 2, Values = new List<ushort> { 0x5F00, 0x0001 }, UnitID = (byte)serialNumber });

                Assert.NotNull(seekEnd);
                Assert.False(seekEnd.Read);
                Assert.Equal(3, seekEnd.TransactionID);
                Assert.NotNull(clock);
                Assert.False(clock.Read);
                Assert.Equal(4, clock.TransactionID);
            }
        }

        /// <summary>
        /// Runs the simulator program with the arguments and returns its exit code and output.
        /// </summary>
        private static Tuple<int, string> RunProgram(string arguments)
        {
            // The simulator executable is run under mono from the test assembly's folder. Both
            // outputs are redirected so they can be read here, and input too, so the child does
            // not read the runner's console.
            var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lorrator.LPASimulator.exe") + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            using (var process = Process.Start(start))
            {
                // Standard output is read to its end before standard error. The two are joined, so
                // the asserts find text in either.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                // Ten seconds to exit; the exit code is read only after WaitForExit succeeds.
                Assert.True(process.WaitForExit(10000));
                return Tuple.Create(process.ExitCode, output);
            }
        }

        [Fact]
        public void HelpListsTheOptions()
        {
            var run = RunProgram("-help");

            // Help must end with exit code 0 and name every option.
            Assert.Equal(0, run.Item1);
            foreach (var option in new[] { "-devices", "-version", "-start", "-max" })
            {
                Assert.Contains(option, run.Item2);
            }
        }

        [Fact]
        public void ABadOptionValueIsReportedNotThrown()
        {
            // -devices 2 is valid and -max abc is not, so the run must end with exit code 1 and a
            // readable message, with no exception text in the output.
            var run = RunProgram("-devices 2 -max abc");

            Assert.Equal(1, run.Item1);
            Assert.Contains("-max needs a whole number from 0 to 100", run.Item2);
            Assert.DoesNotContain("Exception", run.Item2);
        }
    }
}

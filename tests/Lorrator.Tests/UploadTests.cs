/*
 * Tests the upload discovery, upload, CSV and live-update processors, each hosted on a message bus
 * the same way the service registers it. Processor.Run builds a bus with an event recorder and the
 * processor under test, runs the test body, and always stops the bus. Processor.Result builds a
 * LogInfoUpload whose reference and timestamp seconds depend on the test number. Other tests
 * exercise the upload-library helpers directly: CSV generation under a comma-decimal culture, and
 * reading a record that ends exactly at the page boundary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.DataEntities.Messages.Database;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.Helpers;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.Library.MessageBus;
using Lorrator.Library.Network;
using Lorrator.LiveUpdateProcessor.MessageBusIF;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCPLibrary.DataEntites.Messages.BusAddresses;
using Lorrator.MODTCPLibrary.Factories;
using Lorrator.MODTCPLibrary.MessageBus;
using Lorrator.UploadDiscoveryProcessor.MessageBusIF;
using Lorrator.UploadLibrary;
using Lorrator.UploadProcessor.MessageBusIF;
using TP.Library.Helpers;
using TP.Library.ProtocolHandlers;
using Xunit;

namespace Lorrator.Tests
{
    internal static class Processor
    {
        /// <summary>
        /// Runs a bus with the package at its address and an event recorder, as the service registers them.
        /// </summary>
        public static void Run(Guid address, IMessagePackage package, Action<IMessageContextSwitch, RecordingPackage> test)
        {
            // The processor under test and the event recorder share one bus, so its listening
            // events and upload events can be awaited through the recorder.
            var bus = new MessageContextSwitch(new MessageBusRouter());
            var events = new RecordingPackage();
            bus.Add(EvtAddress.Identifier, events);
            bus.Add(address, package);
            bus.Start();
            try
            {
                test(bus, events);
            }
            finally
            {
                // In finally, so the bus is stopped even when the test body throws.
                bus.Stop();
            }
        }

        public static LogInfoUpload Result(int testNumber)
        {
            // The timestamp's seconds field equals testNumber, so each result in a page has a
            // distinct timestamp and reference. For example, Result(3) has reference "U3" at
            // second 3.
            return new LogInfoUpload
            {
                Identifier = 1234, Reference = "U" + testNumber, TimeStamp = TimestampHelper.Convert(new DateTime(2024, 3, 4, 5, 6, testNumber, DateTimeKind.Utc)),
                LogInfo = new LogInfo { TestNumber = testNumber, Count = new[] { 131, 3, 1, 0, 0, 0, 0, 0 }, RH = 4550, Temperature = 2112 }
            };
        }
    }

    public class UploadDiscoveryTests
    {
        [Fact]
        public void RequestOnTheUploadPortNamesTheUploadPort()
        {
            using (var requester = new DiscoveryRequester(41545))
            {
                // The NIC name comes from the LORRATOR_TEST_NIC environment variable and is null
                // when that variable is unset.
                var configuration = new UploadDiscoveryConfiguration { Port = 41540, Broadcast = true, NIC = Environment.GetEnvironmentVariable("LORRATOR_TEST_NIC") };
                Processor.Run(UploadDiscoveryAddress.Identifier, new UploadDiscoveryMessageBusSolder(configuration), (bus, events) =>
                {
                    var reply = requester.Discover(41540);

                    Assert.NotNull(reply);
                    Assert.Equal((ushort)41543, reply.StatusPort);
                    // The returned server address must lie on a subnet of the NIC the requester
                    // used.
                    Assert.NotNull(NICHelper.IsAddressOnSubNet(new List<IPv4NIC> { requester.Nic }, IPAddress.Parse(reply.ServerAddress)));
                });
            }
        }
    }

    public class UploadTests
    {
        [Fact]
        public void TwoPagesBecomeTheDropFiles()
        {
            // Uses a unique temporary folder with a trailing separator, because file names are
            // built by concatenation, as in folder + identifier + ".csv".
            string folder = Path.Combine(Path.GetTempPath(), "lorrator-upload-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            var configuration = new UploadConfiguration { Port = 41553, Path = folder };
            Processor.Run(UploadAddress.Identifier, new UploadMessageBusSolder(configuration), (bus, events) =>
            {
                Assert.NotNull(events.WaitFor<EventInfoMessage>(e => e.Text == "Upload listening on port 41553", 5000));
                using (var client = new TestTcpClient(41553, new ASCIILengthPlusClassNamePrefixXMLProtocolHandler(5)))
                {
                    // The first page starts at 0 and holds two of three results. Nothing should be
                    // written until the page reaching the total arrives.
                    client.Send(new UploadInfo { Start = 0, Total = 3, LogInfoList = new List<LogInfoUpload> { Processor.Result(1), Processor.Result(2) } });
                    // Asserts that no file appears within 500 ms, which confirms that a partial
                    // upload is held back.
                    Assert.False(Wait.Until(() => Directory.GetFiles(folder).Length > 0, 500), "written before the last page");
                    // Start 2 with one result brings the count to the total of 3, which should
                    // trigger the files to be written.
                    client.Send(new UploadInfo { Start = 2, Total = 3, LogInfoList = new List<LogInfoUpload> { Processor.Result(3) } });

                    Assert.True(Wait.Until(() => Directory.GetFiles(folder, "*.rdy").Length == 1, 5000));
                    // Stripping the .rdy extension gives the base name that the .csv and .cnt
                    // files share.
                    string name = Path.ChangeExtension(Directory.GetFiles(folder, "*.rdy").Single(), null);
                    string[] lines = File.ReadAllLines(name + ".csv");
                    // Skips the first line and compares only the first eight characters of each
                    // row. Each row should start with identifier 1234 and the results should be in
                    // test-number order 1 to 3.
                    Assert.Equal(new[] { "1234,1,5", "1234,2,5", "1234,3,5" }, lines.Skip(1).Select(l => l.Substring(0, 8)));
                    // The .cnt file holds the number of results written, here 3.
                    Assert.Equal("3", File.ReadAllText(name + ".cnt").Trim());
                    Assert.NotNull(events.WaitFor<EventInfoMessage>(e => e.Text.StartsWith("Upload of 3 results"), 5000));
                }
            });
        }

        [Fact]
        public void DropFileKeepsTheDecimalPointUnderACommaCulture()
        {
            string folder = Path.Combine(Path.GetTempPath(), "lorrator-upload-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            var identifier = Guid.NewGuid();
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE, a default ToString would write a decimal comma, so this exposes any
            // formatting that depends on the culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                new UploadResults(folder).GenerateCSV(identifier, new List<LogInfoUpload> { Processor.Result(1) });
            }
            finally
            {
                // Restores the thread's culture before asserting, so a failure cannot leave de-DE
                // on the thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // RH 4550 must appear as 45.50 and Temperature 2112 as 21.12, both with a decimal
            // point.
            Assert.EndsWith(",0,0,0,0,0,45.50,21.12", File.ReadAllLines(folder + identifier + ".csv")[1]);
        }

        [Fact]
        public void ARecordEndingAtTheEndOfThePageIsRead()
        {
            var page = UploadLibraryTests.Record(TimestampHelper.Convert(new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc)), 42, "REF-1", new int[8], 4550, 2112);
            int offset = 0;

            // Passing page.Length as the end places the record's last byte exactly at the page
            // end, which is the boundary case under test.
            LogInfoUpload upload = LogInfoUploadHelper.Convert(page, ref offset, page.Length);

            Assert.NotNull(upload);
            Assert.Equal(42, upload.LogInfo.TestNumber);
        }
    }

    public class LiveUpdateTests
    {
        private static DatabaseNewResults Decode(object received)
        {
            string text = received as string;
            string prefix = typeof(DatabaseNewResults).Name;
            // Received payloads are strings made of the class name followed by XML. Only strings
            // with that prefix are deserialized, and any other payload yields null.
            return text != null && text.StartsWith(prefix + "<") ? (DatabaseNewResults)XmlHelper.FromString(text.Substring(prefix.Length), typeof(DatabaseNewResults)) : null;
        }

        [Fact]
        public void NewResultsReachEveryClient()
        {
            Processor.Run(LiveUpdateAddress.Identifier, new LiveUpdateMessageBusSolder(new LiveUpdateConfiguration { Port = 41560 }), (bus, events) =>
            {
                Assert.NotNull(events.WaitFor<EventInfoMessage>(e => e.Text == "Live update listening on port 41560", 5000));
                using (var first = new TestTcpClient(41560, new ASCIILengthPlusClassNamePrefixXMLProtocolHandler(5)))
                using (var second = new TestTcpClient(41560, new ASCIILengthPlusClassNamePrefixXMLProtocolHandler(5)))
                {
                    DatabaseNewResults atFirst = null, atSecond = null;
                    // Sent as the database processor does; repeated until the server has taken both connections.
                    for (int i = 0; i < 10 && (atFirst == null || atSecond == null); i++)
                    {
                        LiveUpdateFactory.Listener(bus).ProcessNewResults(new DatabaseNewResults { SerialNumber = 77, Results = new List<LogInfoUpload> { Processor.Result(9) } });
                        // The ?? operator keeps a result once it is found, so later rounds only
                        // wait, up to 500 ms each, for the client still missing one.
                        atFirst = atFirst ?? Decode(first.WaitFor<string>(s => Decode(s) != null, 500));
                        atSecond = atSecond ?? Decode(second.WaitFor<string>(s => Decode(s) != null, 500));
                    }

                    foreach (var results in new[] { atFirst, atSecond })
                    {
                        Assert.NotNull(results);
                        // SerialNumber is unsigned, so the expected value is written as 77u.
                        Assert.Equal(77u, results.SerialNumber);
                        Assert.Equal("U9", results.Results.Single().Reference);
                    }
                }
            });
        }
    }
}

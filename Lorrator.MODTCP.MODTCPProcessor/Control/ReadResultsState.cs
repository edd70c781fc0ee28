/*
 * Downloads stored test results from a device over MODBus as one state of a connection's state
 * machine. It first writes a seek-end command; once that write is acknowledged, it reads 512
 * registers per page, alternating the start register between 125 and 250, and decodes each page
 * into log records. A Latest download stops at the first record already held in the previous
 * download cache. An All download rebuilds both caches and keeps every record with a valid
 * timestamp. When a page yields nothing new, the collected results go to the database interface, a
 * status is sent and the next state comes from WaitUntilReadState.
 */
using Lorrator.Library.DataEntities.Messages.Database;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;
using Lorrator.Library.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    internal class ReadResultsState : BaseState
    {
        /// <summary>
        /// Latest keeps only records not seen in the previous download; All starts both caches
        /// afresh and keeps every validly timed record.
        /// </summary>
        public enum DownloadType
        {
            Latest,
            All
        }

        MODBusRequest request;
        private DownloadType downloadType;
        /// <summary>
        /// Holds the counts from the first record decoded after the download request was built, and
        /// these feed the final device status; null means no record has been decoded yet.
        /// </summary>
        int[] latestCounts = null;

        /// <summary>
        /// Collects results across all pages and is handed to the database once the download ends.
        /// </summary>
        List<LogInfoUpload> resultList = new List<LogInfoUpload>();

        public ReadResultsState(DownloadType downloadType)
        {
            this.downloadType = downloadType;
        }

        protected override void Configure()
        {

            // With PreviousCache emptied, an All download has nothing to stop at and reads until a
            // page gives no usable record.
            if (downloadType == DownloadType.All)
            {
                StateParams.DeviceInfo.PreviousCache = new DownloadCache();
                StateParams.DeviceInfo.CurrentDownloadCache = new DownloadCache();
            }

            // The seek command goes first, and its write acknowledgement triggers the first read
            // in Visit.
            request = CreateSeekEnd();
            SendWithReconnect(request);            
        }

        protected override IStateProcessing HasConnected()
        {
            // After a reconnect the pending request is resent unchanged apart from a new
            // transaction ID.
            request.TransactionID = TransactionID++;
            SendWithReconnect(request);
            return null;
        }

        public override IStateProcessing Received(object received)
        {
            // Any reply cancels the pending timeout action before it is handled.
            TimeElapsedAction = null;
            IStateProcessing next = null;

            try
            {
                // dynamic picks the Visit overload from the runtime type, so a MODBusResponse
                // reaches the paging logic and anything else is logged.
                next = Visit(received as dynamic);
            }
            catch (Exception ex)
            {
                // A failure while handling the reply is only logged, and null is returned.
                string text = string.Format("Problem during ProcessReceived in MODTCPController: {0}", ex.Message);

                if (StateParams.EventListener != null)
                    StateParams.EventListener.ProcessDebug(new Library.DataEntities.Messages.Events.EventDebugMessage { Text = text });
                Trace.WriteLine(text);
            }

            return next;
        }

        IStateProcessing Visit(Object payload)
        {
            string text = string.Format("MODTCP Controller unknown payload: {0}", payload.GetType().Name);
            if (StateParams.EventListener != null)
                StateParams.EventListener.ProcessDebug(new Library.DataEntities.Messages.Events.EventDebugMessage { Text = text });
            Trace.WriteLine(text);
            return null;
        }

        IStateProcessing Visit(MODBusResponse payload)
        {
            IStateProcessing next = null;

            // A reply that is not a read acknowledges the seek command and starts the paged
            // download with fresh counts.
            if (!payload.Read)
            {
                request = CreateDownload();
                latestCounts = null;
                SendWithReconnect(request);
            }
            else
            {
                // Flips the start register for the next page: 125 becomes 250 and any other value
                // becomes 125.
                request.Start = (ushort)((request.Start == 125) ? 250 : 125);

                var ushorts = payload.Values.ToArray();
                int position = 0;
                // Decoding needs the record size from the response; without it the page is treated
                // as empty.
                bool goOn = payload.DownloadStructureSize.HasValue;
                int count = 0;
                uint logicalSerialNumber;
                bool batteryFailure = false;
                bool identical = false;

                // Without a hardware serial number nothing is decoded, and the identifier falls
                // back to 0.
                if ((StateParams.DeviceInfo.HardwareSerialNumber == null))
                {
                    logicalSerialNumber = 0;
                    goOn = false;
                }
                else
                {
                    logicalSerialNumber = (uint)StateParams.DeviceInfo.LogicalSerialNumber;

                    // A Latest download needs a previous timestamp and test number; if either is
                    // missing, the page counts as empty and the download ends.
                    if (downloadType == DownloadType.Latest)
                    {
                        if (StateParams.DeviceInfo.LatestDownloadedTimeStamp == null)
                            goOn = false;

                        if (StateParams.DeviceInfo.LatestDownloadedTestNumber == null)
                            goOn = false;
                    }
                }

                while (goOn)
                {
                    // position is passed by ref as the read offset into ushorts. A null record, or a
                    // record with no LogInfo, ends this page.
                    var logRecord = Lorrator.UploadLibrary.LogInfoUploadHelper.Convert(ushorts, ref position, (int)payload.DownloadStructureSize);

                    if (logRecord == null)
                        goOn = false;
                    else if (logRecord.LogInfo == null)
                        goOn = false;
                    else
                    {
                        // Only the first record decoded in this download sets latestCounts and
                        // batteryFailure; batteryFailure is local, so it can be true only on the
                        // page where that happens.
                        if (latestCounts == null)
                        {
                            latestCounts = logRecord.LogInfo.Count; // Keep the counts in case full download doesn't find anything to update status.
                            //Only when the database in unavailable then the timestamp should be invalid, this is where we check for it which involves an assumption that
                            //messages are being processed in the correct order.
                            batteryFailure = !TimestampHelper.IsValidTimestamp(logRecord.TimeStamp);
                        }
                        logRecord.Identifier = logicalSerialNumber;

                        // In an All download every record is cached, but one with an invalid
                        // timestamp is neither reported nor counted, so a page holding only such
                        // records ends the download.
                        if (downloadType == DownloadType.All)
                        {
                            // There is no "Previous Cache"
                            StateParams.DeviceInfo.CurrentDownloadCache.Add(logRecord.TimeStamp, logRecord.LogInfo.TestNumber);
                            if (TimestampHelper.IsValidTimestamp(logRecord.TimeStamp))
                            {
                                StateParams.DeviceInfo.UpdateLatestDownloadedTimeStampAndTestNumber(logRecord.TimeStamp, logRecord.LogInfo.TestNumber);
                                resultList.Add(logRecord);
                                count++;
                            }
                        }
                        else
                        {
                            // Reaching a record seen in the previous download stops decoding, and
                            // the download finishes after this page.
                            if (StateParams.DeviceInfo.PreviousCache.Downloaded(logRecord.TimeStamp, logRecord.LogInfo.TestNumber))
                            {
                                goOn = false;
                                identical = true;
                            }
                            else
                            {
                                // The cache keeps the device's timestamp, which the check above
                                // compares; an invalid one is replaced by the current time for the
                                // result.
                                StateParams.DeviceInfo.CurrentDownloadCache.Add(logRecord.TimeStamp, logRecord.LogInfo.TestNumber);
                                if (!TimestampHelper.IsValidTimestamp(logRecord.TimeStamp))
                                    logRecord.TimeStamp = TimestampHelper.Convert(DateTime.UtcNow);

                                StateParams.DeviceInfo.UpdateLatestDownloadedTimeStampAndTestNumber(logRecord.TimeStamp, logRecord.LogInfo.TestNumber);                                
                                resultList.Add(logRecord);

                                count++;
                            }


                        }
                    }
                }

                // The download ends on a page with no new valid record or on reaching known data;
                // otherwise the next page is requested. For example, a Latest page with two new
                // records followed by a known one gives count 2 and identical true, so it finishes
                // with those two results.
                if ((count == 0) || (identical))
                {
                    // The caches rotate only when something was collected, so an empty download
                    // keeps the old PreviousCache for the next comparison.
                    if ((resultList != null) && (resultList.Count > 0))
                    {
                        StateParams.DeviceInfo.PreviousCache = StateParams.DeviceInfo.CurrentDownloadCache;
                        StateParams.DeviceInfo.CurrentDownloadCache = new DownloadCache();

                        if ((downloadType == DownloadType.All) && (StateParams.EventListener != null))
                            StateParams.EventListener.ProcessInfo(new Library.DataEntities.Messages.Events.EventInfoMessage { Text = string.Format("Full download complete from {0}. Device {1}", StateParams.ControlInterface.Device,((uint)StateParams.DeviceInfo.HardwareSerialNumber)) });



                        if (StateParams.DatabaseInterface != null)
                        {
                            // The third argument tells the database whether this was a full
                            // download.
                            StateParams.DatabaseInterface.ReceivedNewResults(logicalSerialNumber, resultList, (downloadType == DownloadType.All));
                        }
                    }

                    if (StateParams.EventListener != null)
                    {
                        string text = string.Format("{0} : Current test number from download is {1}. Device {2}",DeviceHelper.ToString(StateParams.ConnectionInfo), StateParams.DeviceInfo.CurrentTestNumber, StateParams.DeviceInfo.HardwareSerialNumber);
                        StateParams.EventListener.ProcessDebug(new Library.DataEntities.Messages.Events.EventDebugMessage { Text = text });
                    }

                    // Set before the status is built, because StatusHelper reports this time. The
                    // next state is then chosen, using Partial test reads when the software is
                    // valid and FromResult otherwise.
                    StateParams.DeviceInfo.LastResultDateTimeProcessed = DateTime.UtcNow;

                    // Normal state
                    next = WaitUntilReadState.WaitOrTestRead(StateParams, (StateParams.DeviceInfo.ValidSoftware) ? TestReadState.DownloadType.Partial : TestReadState.DownloadType.FromResult);


                    // A status goes out only if some record supplied counts during this download.
                    if ((latestCounts != null) && (StateParams.StatusListener != null))
                    {
                        var status = StatusHelper.CreateStatus(StateParams, latestCounts, batteryFailure);
                        StateParams.StatusListener.Device(status);
                    }
                }
                else
                {
                    // More remains to read, so the same request, with its start already flipped,
                    // is sent for the next page.
                    SendWithReconnect(request);
                }

            }

            return next;
        }


        /// <summary>
        /// The seek-end command is a single holding-register write of the command code at the
        /// command offset.
        /// </summary>
        public MODBusRequest CreateSeekEnd()
        {
            return CreateCommand(HardwareLayout.Command.SeekEndCmd);
        }

        /// <summary>
        /// Each request built here takes the current TransactionID and advances it.
        /// </summary>
        private MODBusRequest CreateCommand(HardwareLayout.Command command)
        {
            var next = new MODBusRequest
            {
                Read = false,
                Type = HardwareLayout.Function.HoldingRegisters,
                UnitID = StateParams.DeviceInfo.DeviceID,
                Start = (ushort)HardwareLayout.RegisterOffset.Command,
                Quantity = 1,
                Values = new List<ushort> { (ushort)command }
            };

            next.TransactionID = TransactionID++;

            return next;
        }

        /// <summary>
        /// Reads 512 registers starting at register 125; the read handler then alternates the start
        /// between 125 and 250.
        /// </summary>
        private MODBusRequest CreateDownload()
        {
            var next = new MODBusRequest
            {
                Read = true,
                Type = HardwareLayout.Function.Registers,
                UnitID = StateParams.DeviceInfo.DeviceID,
                Start = 125,
                Quantity = 512
            };

            next.TransactionID = TransactionID++;

            if (StateParams.EventListener != null)
                StateParams.EventListener.ProcessDebug(new Library.DataEntities.Messages.Events.EventDebugMessage { Text = string.Format("{0} : Requesting download", DeviceHelper.ToString(StateParams.ConnectionInfo)) });

            return next;
        }



    }
}

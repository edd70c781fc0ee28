/*
 * Writes decoded log records to a set of files sharing one base name: a CSV with a header and one
 * row per record, an optional .cnt file holding the row count, and finally an empty .rdy file.
 * Failures are passed to EventListener when one is set and are otherwise dropped.
 */
using Lorrator.Library.Helpers;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using Lorrator.Library.DataEntities.Messages.Database;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Lorrator.UploadLibrary {
    public class UploadResults {
        public IEventListener EventListener { get; set; }

        string path;
        public UploadResults(string path) {
            this.path = path;
        }

        /// <summary>
        /// The base name joins path, prefix and identifier with no separator added. Nothing is
        /// written for a null or empty list.
        /// </summary>
        public void GenerateCSV(Guid identifier, List<LogInfoUpload> logInfoList, string prefix = null, bool generateCntFile = true) {
            if (logInfoList != null && logInfoList.Count > 0) {
                try {
                    if (prefix == null) prefix = string.Empty;
                    var filePath = string.Format("{0}{1}{2}", path, prefix, identifier);

                    string[] countsToReport = new string[] {
                        "4", "6", "14", "21", "25", "38", "50", "68"
                    };

                    using (StreamWriter writer = File.CreateText(string.Format("{0}.csv", filePath))) {
                        // The trailing comma here, like the comma LogLine appends after ISO14,
                        // leaves an empty column, keeping the eight TotalCount headers over the
                        // eight count values.
                        StringBuilder header = new StringBuilder("\"Machine\",\"TestNumber\",\"Type\",\"DateTime\",\"TestRef\",\"ISO_Code\",\"ISO4\",\"ISO6\",\"ISO14\",");
                        foreach (string count in countsToReport) {
                            header.AppendFormat(",\"TotalCount{0}\"", count);
                        }
                        header.Append(",\"RH\",\"Temperature\"");

                        writer.WriteLine(header.ToString());

                        foreach (var logInfo in logInfoList) {
                            writer.WriteLine(LogLine(logInfo));
                        }
                    }

                    if (generateCntFile) {
                        using (StreamWriter writer = File.CreateText(string.Format("{0}.cnt", filePath))) {
                            writer.WriteLine(logInfoList.Count);
                        }
                    }

                    // The .rdy file is created last, so it appears only once the CSV and count
                    // files are complete; an exception earlier skips it.
                    FileStream readyFile = File.Create(string.Format("{0}.rdy", filePath));
                    readyFile.Close();
                    readyFile.Dispose();
                } catch (Exception ex) {
                    if (EventListener != null) {
                        EventListener.ProcessError(new Library.DataEntities.Messages.Events.EventErrorMessage() { Text = "Upload error: ", Exception = ex });
                    }
                }
            }
        }

        /// <summary>
        /// Builds one CSV row and needs the record's LogInfo set with at least three counts; the
        /// Type column is always 5.
        /// </summary>
        string LogLine(LogInfoUpload logInfo) {
            StringBuilder line = new StringBuilder();
            LogInfo info = logInfo.LogInfo;
            line.AppendFormat("{0},{1},{2}", logInfo.Identifier, info.TestNumber, 5);

            DateTime timestamp = TimestampHelper.Convert(logInfo.TimeStamp);
            line.AppendFormat(",{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", timestamp.Year, timestamp.Month, timestamp.Day, timestamp.Hour, timestamp.Minute, timestamp.Second);
            int iso4 = ISOHelper.ISO(info.Count[0]);
            int iso6 = ISOHelper.ISO(info.Count[1]);
            int iso14 = ISOHelper.ISO(info.Count[2]);
            // ISO_Code joins the three codes with slashes, for example 18/16/13, and each code
            // then gets its own column.
            line.AppendFormat(",{0},{1}/{2}/{3},{1},{2},{3}",
                logInfo.Reference, iso4, iso6, iso14);

            line.Append(",");

            foreach (var iCount in info.Count) {
                // Counts print as unsigned, so a stored -1 appears as 4294967295.
                uint count = (uint)iCount;
                line.AppendFormat(",{0}", count);
            }

            // An empty RH blanks the Temperature column as well, whatever Temperature holds.
            if (info.RH == Int32.MinValue) {
                line.Append(",\"\",\"\"");
            } else {
                // Values are in hundredths, with a decimal point whatever the culture. For example,
                // 4550 prints as 45.50.
                line.AppendFormat(CultureInfo.InvariantCulture, ",{0:0.00},{1:0.00}", info.RH / 100.0, info.Temperature / 100.0);
            }

            return line.ToString();
        }
    }
}

/*
 * Decodes a flat array of 16-bit registers into a LogInfoUpload record. Convert walks the buffer
 * through one offset passed by reference, and each helper reads its field at that offset and moves
 * it on, so fields must be read in the record's exact order. A full record takes 42 words; one
 * with a zero timestamp or test number takes 4.
 */
using Lorrator.Library.DataEntities.Messages.Database;
using System;
using System.Text;
namespace Lorrator.UploadLibrary {
    public class LogInfoUploadHelper {
        /// <summary>
        /// Reads one record starting at startOffset and advances it past the fields consumed.
        /// Returns null when startOffset + structureSize passes the buffer end.
        /// </summary>
        public static LogInfoUpload Convert(UInt16[] buffer, ref int startOffset, int structureSize) {
            if (startOffset + structureSize > buffer.Length)
                return null;

            LogInfoUpload logInfoUpload = new LogInfoUpload();

            logInfoUpload.TimeStamp = ConvertValue32(buffer, ref startOffset);
            int testNumber = (int)ConvertValue32(buffer, ref startOffset);

            // A zero timestamp or test number marks an empty slot: the record comes back without
            // LogInfo set, and the offset has moved only 4 words.
            if (logInfoUpload.TimeStamp == 0 || testNumber == 0) return logInfoUpload;

            LogInfo logInfo = new LogInfo();
            logInfoUpload.LogInfo = logInfo;
            logInfo.TestNumber = testNumber;

            logInfoUpload.Reference = ConvertString(buffer, ref startOffset, 8);

            logInfo.State = (int)ConvertValue32(buffer, ref startOffset);

            logInfo.Count = new int[8];
            for (int i = 0; i < logInfo.Count.Length; i++) {
                logInfo.Count[i] = (int)ConvertValue32(buffer, ref startOffset);
            }

            var sRH = ConvertValue32(buffer, ref startOffset);
            // Only the low 16 bits are tested: 0x8000 there marks a missing reading, stored as
            // Int32.MinValue, which the CSV writer prints as blank RH and temperature.
            if ((Int16)sRH == Int16.MinValue) {
                logInfo.RH = Int32.MinValue; // empty value
            } else {
                logInfo.RH = (int)sRH;
            }

            var sTemp = ConvertValue32(buffer, ref startOffset);
            if ((Int16)sTemp == Int16.MinValue) {
                logInfo.Temperature = Int32.MinValue;
            } else {
                logInfo.Temperature = (int)sTemp;
            }

            logInfo.TestMode = ConvertValue32(buffer, ref startOffset);

            logInfo.TestTime = (int)ConvertValue32(buffer, ref startOffset);
            logInfo.Flow = (int)ConvertValue32(buffer, ref startOffset);
            logInfo.LEDLevel = (int)ConvertValue32(buffer, ref startOffset);

            return logInfoUpload;
        }

        /// <summary>
        /// Builds a 32-bit value from two words, swapping the bytes within each word, with the
        /// first word giving the low half. For example, words 0x1234 and 0x5678 give 0x78563412.
        /// </summary>
        private static UInt32 ConvertValue32(UInt16[] buffer, ref int startOffset) {
            UInt16 value = buffer[startOffset];
            int a = (value >> 8) & 0xFF;
            int b = value & 0xFF;
            int intValue = ((a | b << 8));

            value = buffer[startOffset + 1];
            a = value & 0xFF00;
            b = value & 0xFF;
            intValue = intValue | (a << 8) | (b << 24);

            startOffset = startOffset + 2;
            return (UInt32)intValue;
        }

        private static string ConvertString(UInt16[] buffer, ref int startOffset, int maxLength) {
            StringBuilder stringBuilder = new StringBuilder();

            int offset = startOffset;
            // The offset always moves the full maxLength words even when a zero byte ends the text
            // early; each word holds two characters, high byte first.
            startOffset = startOffset + maxLength;

            while (maxLength-- > 0) {
                UInt16 value = buffer[offset++];
                char ch = (char)(value >> 8);
                if (ch == '\0') break;
                stringBuilder.Append(ch);
                ch = (char)(value & 0xFF);
                if (ch == '\0') break;
                stringBuilder.Append(ch);
            }

            return stringBuilder.ToString();
        }
    }
}

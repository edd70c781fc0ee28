using Lorrator.LPAUI.Models;
using LPAMobile;

namespace Lorrator.LPAUI.Helpers
{
    /// <summary>
    /// Formats counts as a result code; the formats themselves are LPAMobile.HardwareResult's.
    /// </summary>
    public static class ResultHelper
    {
        /// <summary>
        /// Same members in the same order as HardwareResult.ResultFormat and
        /// LPParticles.ParticleInfo.Format, so the values convert by cast.
        /// </summary>
        public enum ResultFormat
        {
            ISO4406_1999,
            NAS1638,
            AS4059ETable2,
            AS4059ETable1,
            ISO11218,
            AS4059FTable2,
            AS4059FTable1
        }

        /// <summary>
        /// NAS 1638 limits (counts per 100 mL) of classes 00, 0, 1 ... 12 for the differential
        /// sizes 6-14, 14-21, 21-38, 38-70 and > 70 um(c).
        /// </summary>
        private static readonly long[][] nasLimits =
        {
            new long[] { 125, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000, 128000, 256000, 512000, 1024000 },
            new long[] { 22, 44, 89, 178, 356, 712, 1425, 2850, 5700, 11400, 22800, 45600, 91200, 182400 },
            new long[] { 4, 8, 16, 32, 63, 126, 253, 506, 1012, 2025, 4050, 8100, 16200, 32400 },
            new long[] { 1, 2, 3, 6, 11, 22, 45, 90, 180, 360, 720, 1440, 2880, 5760 },
            new long[] { 0, 0, 1, 1, 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024 },
        };

        /// <summary>
        /// AS4059 Rev E table 2 limits (counts per 100 mL) of classes 000, 00, 0, 1 ... 12 for the
        /// cumulative sizes A > 4, B > 6, C > 14, D > 21, E > 38 and F > 70 um(c).
        /// </summary>
        private static readonly long[][] as4059Table2Limits =
        {
            new long[] { 195, 390, 780, 1560, 3120, 6250, 12500, 25000, 50000, 100000, 200000, 400000, 800000, 1600000, 3200000 },
            new long[] { 76, 152, 304, 609, 1217, 2432, 4864, 9731, 19462, 38924, 77849, 155698, 311396, 622792, 1245584 },
            new long[] { 14, 27, 54, 109, 217, 432, 864, 1731, 3462, 6924, 13849, 27698, 55396, 110792, 221584 },
            new long[] { 3, 5, 10, 20, 39, 76, 152, 306, 612, 1224, 2449, 4898, 9796, 19592, 39184 },
            new long[] { 1, 1, 2, 4, 7, 13, 26, 53, 106, 212, 424, 848, 1696, 3392, 6784 },
            new long[] { 0, 0, 0, 1, 1, 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024 },
        };

        /// <summary>
        /// ISO 4406 takes the counts themselves; the other formats take the class codes of ClassCodes.
        /// </summary>
        public static string Format(ResultFormat format, CountInfo countInfo)
        {
            if (format != ResultFormat.ISO4406_1999)
            {
                return HardwareResult.Format((HardwareResult.ResultFormat)format, ClassCodes(format, countInfo.Counts));
            }
            uint[] values = new uint[countInfo.Counts.Length];
            for (int c = 0; c < values.Length; c++)
            {
                values[c] = (uint)countInfo.Counts[c];
            }
            return HardwareResult.Format((HardwareResult.ResultFormat)format, values);
        }

        /// <summary>
        /// The class codes that HardwareResult's NAS and AS4059 layouts read, from the cumulative
        /// counts (> 4, 6, 14, 21, 25, 38, 50, 68 um(c), the last taken for > 70): values[0] the
        /// overall (highest) class, from values[2] on the class of each size.
        /// </summary>
        private static uint[] ClassCodes(ResultFormat format, int[] counts)
        {
            bool table2 = (format == ResultFormat.AS4059ETable2) || (format == ResultFormat.AS4059FTable2);
            long[] sizes = table2
                ? new long[] { counts[0], counts[1], counts[2], counts[3], counts[5], counts[7] }
                : new long[] { counts[1] - counts[2], counts[2] - counts[3], counts[3] - counts[5], counts[5] - counts[7], counts[7] };
            long[][] limits = table2 ? as4059Table2Limits : nasLimits;
            // Table 2 starts at class 000 (code -2), the NAS table at class 00 (code -1).
            int lowest = table2 ? -2 : -1;
            int overall = int.MinValue;
            uint[] values = new uint[2 + sizes.Length];
            for (int s = 0; s < sizes.Length; s++)
            {
                // The lowest class whose limit the count does not exceed; above class 12 gives 13.
                int index = 0;
                while ((index < limits[s].Length) && (sizes[s] > limits[s][index]))
                {
                    index++;
                }
                int code = index + lowest;
                values[2 + s] = (uint)code;
                overall = System.Math.Max(overall, code);
            }
            values[0] = (uint)overall;
            return values;
        }

        public static string Format(LPParticles.ParticleInfo.Format format, int[] counts)
        {
            ResultInfo result = ResultInfo.FromCounts(counts);
            if (result.Total.CountDetails != CountInfo.CountStatus.Normal)
            {
                return string.Empty;
            }
            return Format((ResultFormat)format, result.Total);
        }
    }
}

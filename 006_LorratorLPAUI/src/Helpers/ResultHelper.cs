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

        public static string Format(ResultFormat format, CountInfo countInfo)
        {
            uint[] values = new uint[countInfo.Counts.Length];
            for (int c = 0; c < values.Length; c++)
            {
                values[c] = (uint)countInfo.Counts[c];
            }
            return HardwareResult.Format((HardwareResult.ResultFormat)format, values);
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

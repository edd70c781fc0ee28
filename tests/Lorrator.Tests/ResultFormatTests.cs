/*
 * Checks that ResultHelper.Format turns one set of eight counts into the text of each result
 * format. For ISO that text is a code triple. For NAS and AS4059 it is an overall class followed
 * by the class that each size reaches.
 */
using Lorrator.LPAUI.Helpers;
using Lorrator.LPAUI.Models;
using Xunit;

namespace Lorrator.Tests
{
    public class ResultFormatTests
    {
        [Fact]
        public void CountsGiveIsoCodesOrTheClassesOfEachSize()
        {
            // The same eight counts feed all three formats, so the expected strings differ only in
            // how Format reads and groups them.
            var counts = new CountInfo { Counts = new[] { 80000, 20000, 3000, 500, 300, 100, 40, 10 } };

            Assert.Equal("ISO 17/15/12", ResultHelper.Format(ResultHelper.ResultFormat.ISO4406_1999, counts));
            // Differential sizes 6-14, 14-21, 21-38, 38-70, > 70 against the NAS 1638 limits.
            Assert.Equal("NAS 7   (7-6-6-6-6)", ResultHelper.Format(ResultHelper.ResultFormat.NAS1638, counts));
            // Cumulative sizes A-F against the AS4059 table 2 limits.
            Assert.Equal("AS4059 Class 7A-F - 7A/7B/6C/6D/6E/6F", ResultHelper.Format(ResultHelper.ResultFormat.AS4059ETable2, counts));
        }
    }
}

using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.LPAUI.Models
{
    /// <summary>
    /// The counts of one result; a result read from a device or database has only a total, so
    /// the stages stay null.
    /// </summary>
    public class ResultInfo
    {
        public CountInfo Total { get; set; }
        public CountInfo Stage1 { get; set; }
        public CountInfo Stage2 { get; set; }
        public CountInfo Stage3 { get; set; }

        public static ResultInfo FromCounts(int[] counts)
        {
            return new ResultInfo
            {
                Total = new CountInfo
                {
                    RowType = CountInfo.CountRowType.Total,
                    CountDetails = counts == null ? CountInfo.CountStatus.Missing : CountInfo.CountStatus.Normal,
                    Counts = counts
                }
            };
        }
    }
}

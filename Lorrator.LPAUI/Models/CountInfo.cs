namespace Lorrator.LPAUI.Models
{
    /// <summary>
    /// One row of counts of a result (the total, or one stage), as the result converter formats it.
    /// </summary>
    public class CountInfo
    {
        public enum CountRowType
        {
            Total,
            Stage1,
            Stage2,
            Stage3
        }

        public enum CountStatus
        {
            Normal,
            Missing
        }

        public CountRowType RowType { get; set; }

        public CountStatus CountDetails { get; set; }

        /// <summary>
        /// Counts per channel, smallest particle size first.
        /// </summary>
        public int[] Counts { get; set; }
    }
}

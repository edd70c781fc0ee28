namespace Lorrator.Library.Helpers
{
    /// <summary>
    /// Maps a particle count to a level index using the upper bound of each band.
    /// </summary>
    public class ISOHelper
    {
        /// <summary>
        /// Each bound is the upper limit for the level at the same index, so it must stay in
        /// ascending order.
        /// </summary>
        private static int[] ISOLevel = new int[] { 1, 2, 4, 8, 16, 32, 64, 130, 250, 500, 1000, 2000, 4000, 8000, 16000, 32000, 64000, 130000, 250000, 500000, 1000000, 2000000, 4000000, 8000000, 16000000 };

        //  This function will return a number in the range 0 -> [ISOLevel number]
        //  where the result contains the ISO number for the input 'count'.
        public static int ISO(int count)
        {
            // For example, 0 or 1 gives 0, 3 gives 2, 131 gives 8. Counts above 16000000 give 25,
            // which is the array length.
            int index = 0;
            for (; index < ISOLevel.Length; index++)
            {
                if (count <= ISOLevel[index])
                {
                    break;
                }
            }

            return index;
        }
    }
}

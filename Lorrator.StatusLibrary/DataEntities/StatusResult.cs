using System;
using System.Linq;

namespace Lorrator.StatusLibrary.DataEntities
{
    /// <summary>
    /// One test result as read from the device's result file.
    /// </summary>
    [Serializable]
    public class StatusResult
    {
        #region Properties

        /// <summary>
        /// Get or set the test number from internal I.E. 23
        /// </summary>
        public int TestNumber { get; set; }

        /// <summary>
        /// Get or set the type = first string from ELFD.TXT
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// Get or set the test time, 2nd string from ELFD.txt
        /// </summary>
        public DateTime TestDateTime { get; set; }

        /// <summary>
        /// Get or set the reference, 3rd String from ELFD.txt
        /// </summary>
        public string Reference { get; set; }

        /// <summary>
        /// Get or set the RH (5th string convert to float)
        /// Nullable
        /// </summary>
        public double? RH { get; set; }

        /// <summary>
        /// Get or set the temperature (6th string convert to float)
        /// Nullable
        /// </summary>
        public double? Temperature { get; set; }

        /// <summary>
        /// Get or set the count, integer but expressed with base 10
        /// The 7 counts going from right to left (least significant to most significant.
        /// </summary>
        public int[] Count { get; set; }

        #endregion
    }
}

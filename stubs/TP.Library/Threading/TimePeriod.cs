// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System.Diagnostics;

namespace TP.Library.Threading
{
    /// <summary>
    /// A one-shot deadline on a monotonic clock. A new instance counts as already elapsed.
    /// </summary>
    public class TimePeriod
    {
        private long deadline;

        /// <summary>
        /// Initializes a new instance of the <see cref="TimePeriod"/> class that has already
        /// elapsed.
        /// </summary>
        public TimePeriod()
        {
            this.deadline = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Gets a value indicating whether the period set last has run out.
        /// </summary>
        public bool HasElapsed
        {
            get
            {
                return Stopwatch.GetTimestamp() >= this.deadline;
            }
        }

        /// <summary>
        /// Starts a new period of the given number of seconds from now.
        /// </summary>
        /// <param name="seconds">The length of the period in seconds.</param>
        public void InitialiseFromSeconds(int seconds)
        {
            this.Initialise(seconds * 1000L);
        }

        /// <summary>
        /// Starts a new period of the given number of milliseconds from now.
        /// </summary>
        /// <param name="milliseconds">The length of the period in milliseconds.</param>
        public void InitialiseFromMilliseconds(int milliseconds)
        {
            this.Initialise(milliseconds);
        }

        private void Initialise(long milliseconds)
        {
            this.deadline = Stopwatch.GetTimestamp() + (milliseconds * Stopwatch.Frequency / 1000L);
        }
    }
}

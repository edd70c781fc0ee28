/*
 * Produces eight particle counts from a single level that a state machine moves on each Update. By
 * default the level starts at 25 and falls to 0, then rises to 16 and moves between 11 and 16.
 * Flow, humidity and temperature are derived from the same level.
 */
using System;

namespace Lorrator.LPASimulator.DataModel
{
    internal class HardwareSimulation
    {
        public int[] Counts { get { return counts; } }
        public int Flow { get; private set; }
        public int RH { get; private set; }
        public int Temperature { get; private set; }

        enum State
        {
            Initialise,
            DecreaseFromOverRange,
            Increasing,
            Decreasing,
        }

        private int[] counts = new int[8];
        private State state;
        private int level;

        /// <summary>
        /// With overRange false, the constructor's Update moves the level from 0 to 1; otherwise
        /// that first Update sets the level to 25.
        /// </summary>
        internal HardwareSimulation(bool overRange = true)
        {
            if (!overRange)
            {
                level = 0;
                state = State.Increasing;
            }
            Update();
        }

        internal int[] Update()
        {
            switch (state)
            {
                case State.Initialise:
                    level = 25;
                    state = State.DecreaseFromOverRange;
                    break;
                case State.DecreaseFromOverRange:
                    if (--level == 0) state = State.Increasing;
                    break;
                case State.Increasing:
                    // The level reaches 16 before turning down; Decreasing turns back up at 11.
                    if (++level > 15) state = State.Decreasing;
                    break;
                case State.Decreasing:
                    if (--level < 12) state = State.Increasing;
                    break;
            }

            UpdateCounts();
            // For example, level 16 gives a flow of 216, humidity of 3600 and temperature of 2400.
            Flow = 200 + level;
            RH = 2000 + (level * 100);
            Temperature = 4000 - (level * 100);
            // Returns a copy, whereas the Counts property returns the live array.
            var counts = new int[this.counts.Length];
            Array.Copy(this.counts, counts, counts.Length);
            return counts;
        }

        private void UpdateCounts()
        {
            // Each count is a quarter of the previous one. For example, level 4 gives 15, 3 and
            // then zeros; level 25 starts at 33554431.
            counts[0] = (1 << level) - 1;
            for (int i = 1; i < 8; i++)
            {
                counts[i] = counts[i - 1] >> 2;
            }
        }
    }
}

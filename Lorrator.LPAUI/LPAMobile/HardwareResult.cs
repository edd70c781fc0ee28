/*
 * Turns a device's results into one display string laid out for a chosen cleanliness standard. The
 * ushort overload widens its values and passes them to the uint overload, which picks a layout by
 * format. ISO 4406 turns the first three values into codes through the ISOLevel threshold table.
 * Every other format passes its values through NASString, which limits them to a fixed range of
 * text. If the array is too short for the chosen layout, the exception is swallowed and "???" is
 * returned instead.
 */
namespace LPAMobile
{
    /// <summary>
    /// Aggregate the results from the servers into a string to come back over the LAN
    /// </summary>
    /// Uses the settings available on the desktop, so should be a single place to define exactly
    /// what each machine should provide in response.
    class HardwareResult
    {
        /// <summary>
        /// Formatting options
        /// </summary>
        public enum ResultFormat
        {
            /// <summary>
            /// This value shares the default branch of Format, so any format value not named in the
            /// switch is also shown in this layout.
            /// </summary>
            ISO4406_1999,
            NAS1638,
            AS4059ETable2,
            AS4059ETable1,
            ISO11218,
            AS4059FTable2,
            AS4059FTable1
        }

        /// <summary>
        /// Format a full device result into a string according to the required standard
        /// </summary>
        /// <param name="format">formatting standard required</param>
        /// <param name="values">results for ISO greater than, or codes</param>
        /// <returns>a formatted string</returns>
        public static string Format( ResultFormat format, ushort[] values )
        {
            // Each ushort widens to uint without loss, so a single formatting path serves both
            // array types.
            uint[] workaround = new uint[values.Length];

            for (int c = 0; c < values.Length; c++)
                workaround[c] = values[c];

            return Format(format, workaround);
        }

        public static string Format( ResultFormat format, uint[] values )
        {
            string s = string.Empty;

            // An array shorter than the layout needs throws IndexOutOfRangeException inside this
            // block and ends as "???".
            try
            {
                switch (format)
                {
                    case ResultFormat.NAS1638:
                        // The overall class comes from values[0] and the five size values from
                        // values[2] to values[6]; values[1] is not read by this layout, so the
                        // array needs at least seven elements.
                        s = string.Format("NAS {0}   ({1}-{2}-{3}-{4}-{5})",
                            NASString((int)values[0]),
                            NASString((int)values[2]),
                            NASString((int)values[3]),
                            NASString((int)values[4]),
                            NASString((int)values[5]),
                            NASString((int)values[6]));
                        break;

                    case ResultFormat.AS4059ETable1:
                        s = string.Format("AS4059E Class {0} ({1}-{2}-{3}-{4}-{5})",
                                                NASString((int)values[0]),
                                                NASString((int)values[2]),
                                                NASString((int)values[3]),
                                                NASString((int)values[4]),
                                                NASString((int)values[5]),
                                                NASString((int)values[6]));
                        break;

                    case ResultFormat.AS4059ETable2:
                        // This layout reads up to values[7], so it needs at least eight elements.
                        s = string.Format("AS4059 Class {0}A-F - {1}A/{2}B/{3}C/{4}D/{5}E/{6}F",
                                                    NASString((int)values[0]),
                                                    NASString((int)values[2]),
                                                    NASString((int)values[3]),
                                                    NASString((int)values[4]),
                                                    NASString((int)values[5]),
                                                    NASString((int)values[6]),
                                                    NASString((int)values[7]));
                        break;

                    case ResultFormat.ISO11218:
                        s = string.Format("ISO({0}) - ISO({1}-{2}-{3}-{4}-{5})",
                            NASString((int)values[0]),
                            NASString((int)values[2]),
                            NASString((int)values[3]),
                            NASString((int)values[4]),
                            NASString((int)values[5]),
                            NASString((int)values[6]));
                        break;

                    case ResultFormat.AS4059FTable1:
                        s = string.Format("AS4059 Class {0} [{1}/{2}/{3}/{4}/{5}]",
                                                NASString((int)values[0]),
                                                NASString((int)values[2]),
                                                NASString((int)values[3]),
                                                NASString((int)values[4]),
                                                NASString((int)values[5]),
                                                NASString((int)values[6]));
                        break;

                    case ResultFormat.AS4059FTable2:
                        // Like AS4059ETable2, this reads through values[7] and needs eight
                        // elements.
                        s = string.Format("AS4059 cpc Class {0} - [{1}/{2}/{3}/{4}/{5}/{6}]",
                                                NASString((int)values[0]),
                                                NASString((int)values[2]),
                                                NASString((int)values[3]),
                                                NASString((int)values[4]),
                                                NASString((int)values[5]),
                                                NASString((int)values[6]),
                                                NASString((int)values[7]));
                        break;

                    case ResultFormat.ISO4406_1999:
                    // The default branch also catches out-of-range enum values cast from integers,
                    // so they format as ISO 4406.
                    default:
                        // Example: counts 3000, 500 and 60 give ISO(3000)=12 (first threshold at
                        // least 3000 is 4000), ISO(500)=9 and ISO(60)=6, producing "ISO 12/9/6".
                        s = string.Format("ISO {0}/{1}/{2}", ISO(values[0]), ISO(values[1]), ISO(values[2]));
                        break;
                }
            }
            catch
            {
                s = "???";
            }

            return s;
        }

        /// <summary>
        /// Look up an iso code value from the received level
        /// </summary>
        public static int ISO(uint count)
        {
            // The result is the index of the first threshold that is at least count. A count of 0
            // or 1 gives 0, 2 gives 1, and anything above 16000000 runs off the end and returns
            // the table length, 25.
            int c = 0;

            while (c < ISOLevel.Length)
            {
                if (count <= ISOLevel[c])
                    break;

                c++;
            }

            return c;
        }

        /// <summary>
        /// The position of each threshold is the code returned by ISO, so the table must stay in
        /// ascending order for the linear scan to stop at the right entry.
        /// </summary>
        private static uint[] ISOLevel =
        {
            1,          2,          4,      
            8,          16,         32,         64,         130,        250,        500,
            1000,       2000,       4000,       8000,       16000,      32000,      64000,
            130000,     250000,     500000,     1000000,    2000000,    4000000,    8000000,    16000000
        };

        public static string NASString(int code)
        {
            string s;

            // The tests run in order: -5 gives "000", -1 gives "00", 13 or more gives "15", and 0
            // to 12 are printed as plain digits, so 7 gives "7".
            if (code <= -2)
                s = "000";
            else if (code > 12)
                s = "15";
            else if (code == -1)
                s = "00";
            else
                s = string.Format("{0}", code);

            return s;
        }
    }

}

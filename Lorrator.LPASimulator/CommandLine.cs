/*
 * Parse walks the arguments once, matching each option without regard to case, then takes the next
 * argument as its value, checks it against that option's range and stores it in the matching
 * property of the shared Instance. Help prints the option list and takes no value. Parsing stops
 * at the first unknown option or bad value, and properties set by earlier options keep what they
 * were given.
 */
using Lorrator.Library.Hardware;
using System;

namespace Lorrator.LPASimulator
{
    /// <summary>
    /// The simulator's options, read once from the program's arguments; each option is followed
    /// by its whole-number value.
    /// </summary>
    internal class CommandLine
    {
        /// <summary>
        /// Single shared instance; the defaults below hold until Parse overwrites them.
        /// </summary>
        public static CommandLine Instance { get; } = new CommandLine();

        /// <summary>
        /// Each device starts its first test at a random point below this percentage; 0 starts
        /// them all at 0 %.
        /// </summary>
        public int StartPercentage { get; private set; }

        /// <summary>
        /// The highest percentage the devices report; 100 leaves it uncapped.
        /// </summary>
        public int MaxPercentage { get; private set; } = 100;

        public int Devices { get; private set; } = 1;

        public ushort Version { get; private set; } = HardwareLayout.MinimumVersion;

        public bool HelpDisplayed { get; private set; }

        private static readonly string[] helpLines =
        {
            "-devices <n>     Number of simulated devices, 1 to 255 (default 1)",
            "-version <n>     Firmware version of the devices (default " + HardwareLayout.MinimumVersion + ")",
            "-start <n>       Start each device's first test at a random point below n %, 0 to 89 (default 0)",
            "-max <n>         Highest percentage the devices report, 0 to 100 (default 100)",
            "-help or -?      Show these options",
        };

        /// <summary>
        /// Returns false, after printing the reason, when an option or its value is not
        /// understood.
        /// </summary>
        internal bool Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i].ToLowerInvariant();
                // min stays 0 for every option but -devices, and every branch that reaches the
                // value check sets max, so both are assigned there.
                int min = 0, max;
                switch (option)
                {
                    case "-help":
                    case "-?":
                        foreach (string line in helpLines)
                        {
                            Console.WriteLine(line);
                        }
                        HelpDisplayed = true;
                        // continue skips the value step, so help takes no argument and parsing
                        // goes on; for example "-? -devices 2" still sets Devices to 2.
                        continue;
                    case "-devices":
                        min = 1;
                        max = 255;
                        break;
                    case "-version":
                        max = ushort.MaxValue;
                        break;
                    case "-start":
                        max = 89;
                        break;
                    case "-max":
                        max = 100;
                        break;
                    default:
                        Console.WriteLine("Unknown option {0}; -help lists the options.", args[i]);
                        return false;
                }

                int value;
                // ++i moves onto the value, so the loop's own i++ then lands on the next option.
                // For example, "-devices 300" fails because 300 > 255, and a trailing "-devices"
                // fails because no value follows.
                if (++i >= args.Length || !int.TryParse(args[i], out value) || value < min || value > max)
                {
                    Console.WriteLine("Option {0} needs a whole number from {1} to {2}.", option, min, max);
                    return false;
                }

                switch (option)
                {
                    case "-devices":
                        Devices = value;
                        break;
                    case "-version":
                        // The cast cannot wrap, since the check above kept value within 0 to
                        // 65535.
                        Version = (ushort)value;
                        break;
                    case "-start":
                        StartPercentage = value;
                        break;
                    // Only -max reaches here, because help continued and unknown options returned
                    // earlier.
                    default:
                        MaxPercentage = value;
                        break;
                }
            }
            return true;
        }
    }
}

/*
 * Parses the startup arguments as "-flag value" pairs and keeps only two of them. The value after
 * -mlp is stored as a folder path with a trailing backslash, and the value after -mli is stored as
 * a language code. Both are held in static properties that startup code reads after Process has
 * run. Unknown flags and stray values are ignored.
 */
namespace Lorrator.LPAView
{
    using System;

    class CommandLine
    {
        /// <summary>
        /// Multi-lingual generation firstly for all language files are to be generated - where
        /// should they be saved
        /// </summary>
        public static String MultiLingualGenerationPath
        {
            get;
            private set;
        }

        /// <summary>
        /// Multi-lingual generation and the language should be changed before generation
        /// </summary>
        public static String MultiLingualGenerationISOLanguage
        {
            get;
            private set;
        }

        public static void Process( string[] args )
        {
            // This holds the flag still waiting for its value between loop passes; while it is
            // set, the next argument is always taken as the value.
            string command = null;
            foreach (string a in args)
            {
                if (a != null)
                {
                    // The value is taken whatever it looks like, so "-mlp -mli" sets the path to
                    // "-mli\" and leaves the language unset. If a flag repeats, the last value
                    // wins, and a flag given as the final argument sets nothing.
                    if (command != null)
                    {
                        switch (command)
                        {
                            case mlt_path:
                                {
                                    MultiLingualGenerationPath = a;
                                    // For example, "C:\out" becomes "C:\out\", so file names can
                                    // be appended straight after it.
                                    if (!MultiLingualGenerationPath.EndsWith(@"\"))
                                        MultiLingualGenerationPath += @"\";
                                }
                                break;

                            case mlt_iso:
                                {
                                    MultiLingualGenerationISOLanguage = a;
                                }
                                break;
                        }
                        // Clearing the flag here means the argument after a value is read as a
                        // possible flag again.
                        command = null;
                    }
                    else
                    {
                        // A lone "-" is ignored, and flag names must match "mlp" or "mli" exactly,
                        // including case.
                        if (a.StartsWith("-") && a.Length > 1)
                        {
                            command = a.Substring(1);
                            switch (command)
                            {
                                case mlt_path:
                                case mlt_iso:
                                    break;

                                // An unknown flag is dropped at once, so the argument after it is
                                // not used up as its value and is checked as a flag on the next
                                // pass.
                                default:
                                    command = null;
                                    break;
                            }
                        }
                    }
                }
            }
        }

        private const string mlt_path = "mlp";
        private const string mlt_iso = "mli";
    }
}

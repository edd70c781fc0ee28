/*
 * Reads the two switches -mlp and -mli, each taking the next argument as its value. For example,
 * "-mlp C:\out -mli fr" gives the path "C:\out\" and the ISO code "fr". Null arguments are
 * skipped, unknown switches and stray values are ignored, and a switch left at the end with no
 * value sets nothing.
 */
namespace Lorrator.LPAStatus
{
    internal class CommandLine
    {
        public static string MultiLingualGenerationPath { get; private set; }
        public static string MultiLingualGenerationISOLanguage { get; private set; }

        public static void Process(string[] args)
        {
            string commandLastSeen = null;

            foreach (string arg in args)
            {
                if (arg == null)
                    continue;

                // A pending switch takes this argument as its value even when the argument itself
                // starts with "-".
                if (commandLastSeen != null)
                {
                    switch (commandLastSeen)
                    {
                        case "mlp":
                            MultiLingualGenerationPath = arg;
                            // A trailing backslash is added so the value can be joined directly
                            // with file names.
                            if(!MultiLingualGenerationPath.EndsWith("\\"))
                                MultiLingualGenerationPath += "\\";
                            break;
                        case "mli":
                            MultiLingualGenerationISOLanguage = arg;
                            break;
                    }
                    commandLastSeen = null;
                    continue;
                }

                if (arg.StartsWith("-") && arg.Length > 1)
                {
                    commandLastSeen = arg.Substring(1);
                    // Any other switch is dropped, so the argument after it is handled as an
                    // ordinary argument.
                    if (commandLastSeen != "mlp"
                        && commandLastSeen != "mli")
                    {
                        commandLastSeen = null;
                    }
                    continue;
                }
            }
        }
    }
}

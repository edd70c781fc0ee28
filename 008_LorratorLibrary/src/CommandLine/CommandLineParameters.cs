using System;
using System.Collections.Generic;

namespace Lorrator.Library.CommandLine
{
    public class CommandLineParameters
    {
        public static bool PauseOnExit { get; private set; }

        public static bool HelpDisplayed { get; set; }

        public static void Parse(string hardwareInterfaceOption, string[] parameters)
        {
            try
            {
                string command = null;

                foreach (string parameter in parameters)
                {
                    if (command != null)
                    {
                        command = null;
                        continue;
                    }

                    if (!parameter.StartsWith("-"))
                    {
                        continue;
                    }

                    command = parameter.Substring(1);

                    switch (command)
                    {
                        case "pause":
                            PauseOnExit = true;
                            command = null;
                            break;

                        case "?":
                        case "help":
                            GenerateHelp();
                            command = null;
                            break;
                    }
                }
            }
            catch
            {

            }
        }

        private static void GenerateHelp()
        {
            List<string> helpLines = new List<string>();

            helpLines.Add(@"-start");
            helpLines.Add(@"-pause                   Pause on exit");
            helpLines.Add(@"-help or -?              Generate this help");

            List<string> helpText = Help();
            if (helpText != null)
            {
                helpLines.AddRange(helpText);
            }

            ProcessHelpLines(helpLines);
            HelpDisplayed = true;
        }

        private static List<string> Help()
        {
            return null;
        }
      
        private static void ProcessHelpLines(List<string> lines)
        {
        }
    }
}

/*
 * Reads command-line tokens into static properties shared by the whole process. Parse walks the
 * tokens once: a token starting with "-" names an option, flag options take effect at once, and
 * any other option makes the next token its value. Asking for help prints the usage text to the
 * console and sets HelpDisplayed, so the caller can tell that it happened. Parse never clears
 * earlier values, so a second call only adds to them.
 */
using System;
using System.Collections.Generic;

namespace Lorrator.Library.CommandLine
{
    public class CommandLineParameters
    {
        public static bool PauseOnExit { get; private set; }

        public static bool HelpDisplayed { get; set; }

        public static Guid EquipmentID { get; private set; }

        public static string ComPort { get; private set; }

        public static ushort? HardwareInterfacePort { get; private set; }

        public static ushort? DataPort { get; private set; }

        public static bool DisplayResponse { get; private set; }

        /// <summary>
        /// hardwareInterfaceOption is the option name, without the dash, whose value fills
        /// HardwareInterfacePort; the same name appears in the help text. Example: for "-ComPort
        /// COM3 -pause", "ComPort" is held as the pending option, "COM3" becomes ComPort, then
        /// "-pause" sets PauseOnExit.
        /// </summary>
        public static void Parse(string hardwareInterfaceOption, string[] parameters)
        {
            // Any exception stops parsing without reaching the caller; properties set before it
            // keep their values.
            try
            {
                // The option still waiting for its value, or null when the next token starts
                // fresh. An unknown option also waits, so the token after it is taken and dropped.
                string command = null;

                foreach (string parameter in parameters)
                {
                    // Whatever token follows a waiting option is taken as its value, even one that
                    // begins with "-".
                    if (command != null)
                    {
                        // The value of the option before; a bad one throws and ends the parsing.
                        if (command == hardwareInterfaceOption)
                        {
                            HardwareInterfacePort = ushort.Parse(parameter);
                        }
                        switch (command)
                        {
                            case "EquipmentID":
                                EquipmentID = new Guid(parameter);
                                break;
                            case "ComPort":
                                ComPort = parameter;
                                break;
                            case "DataPort":
                                DataPort = ushort.Parse(parameter);
                                break;
                        }
                        command = null;
                        continue;
                    }

                    // Loose tokens that follow no option are ignored.
                    if (!parameter.StartsWith("-"))
                    {
                        continue;
                    }

                    command = parameter.Substring(1);

                    // Option names are matched case-sensitively, so "-Pause" is not recognised.
                    switch (command)
                    {
                        case "pause":
                            PauseOnExit = true;
                            command = null;
                            break;

                        case "?":
                        case "help":
                            GenerateHelp(hardwareInterfaceOption);
                            command = null;
                            break;

                        case "DisplayResponse":
                            DisplayResponse = true;
                            command = null;
                            break;
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Prints the fixed lines, then those from Help, one per console line, and records that
        /// help was shown.
        /// </summary>
        private static void GenerateHelp(string hardwareInterfaceOption)
        {
            List<string> helpLines = new List<string>();

            helpLines.Add(@"-start");
            helpLines.Add(@"-pause                   Pause on exit");
            helpLines.Add(@"-help or -?              Generate this help");

            List<string> helpText = Help(hardwareInterfaceOption);
            if (helpText != null)
            {
                helpLines.AddRange(helpText);
            }

            ProcessHelpLines(helpLines);
            HelpDisplayed = true;
        }

        private static List<string> Help(string hardwareInterfaceOption)
        {
            // PadRight(25) lines the generated entry up with the others, whose descriptions start
            // after 25 characters: with an option named hw, "-hw <port>" is 10 characters long and
            // gets 15 spaces.
            return new List<string>
            {
                @"-EquipmentID <guid>      Equipment identifier",
                @"-ComPort <port>          Serial port of a Modbus RTU device",
                ("-" + hardwareInterfaceOption + " <port>").PadRight(25) + "Hardware interface port (502 Modbus TCP, other RTU)",
                @"-DataPort <port>         Data port",
                @"-DisplayResponse         Display the Modbus responses",
            };
        }
      
        private static void ProcessHelpLines(List<string> lines)
        {
            foreach (string line in lines)
            {
                Console.WriteLine(line);
            }
        }
    }
}

/*
 * Brings a database's schema up to the version implied by the embedded UpdateScript.sql resource.
 * LatestVersionNumber works out that target once per process through LPAUpdateScript and caches it
 * in a static field. UpdateVersion reads the stored version, runs the whole embedded script when
 * that version is older, and re-reads the result. RunScript executes a script in GO-separated
 * batches with the command timeout lifted, then restores the previous timeout.
 */
#region Using

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Lorrator.Library.Database.Configuration;
using TP.Library.Database;

#endregion

namespace Lorrator.Library.Database.Update
{
    /// <summary>
    /// Holds a starting version and two string lists; the one-argument constructor leaves both
    /// lists null.
    /// </summary>
    internal class RunScriptInformation
    {
        public int StartingVersion { get; private set; }
        public List<string> LineStartWith { get; set; }
        public List<string> ReplaceWith { get; set; }
        public RunScriptInformation(int currentVersion)
            : this(currentVersion, null, null)
        {
        }
        public RunScriptInformation(int currentVersion, List<string> lineStartWith, List<string> replaceWith)
        {
            StartingVersion = currentVersion;
            LineStartWith = lineStartWith;
            ReplaceWith = replaceWith;
        }
    }

    internal class LPAVersion
    {
        internal const string EmbeddedUpdateScriptNamespace = "Lorrator.Library.Database.UpdateScript.";
        internal const string EmbeddedUpdateScript = "UpdateScript.sql";

        private IDatabaseInterface databaseInterface;
        /// <summary>
        /// Int32.MinValue marks "not yet computed". A failed scan returns -1, which is cached like
        /// any other result.
        /// </summary>
        private static int latestScriptVersion = Int32.MinValue;

        public LPAVersion(IDatabaseInterface databaseInterface)
        {
            this.databaseInterface = databaseInterface;
        }

        public static int LatestVersionNumber()
        {
            if (latestScriptVersion == Int32.MinValue)
            {
                string scriptName = EmbeddedUpdateScriptNamespace + EmbeddedUpdateScript;
                using (Stream file = Assembly.GetExecutingAssembly().GetManifestResourceStream(scriptName))
                {
                    latestScriptVersion = LPAUpdateScript.LatestVersionNumber(file);
                }
            }
            return latestScriptVersion;
        }

        public int UpdateVersion()
        {
            int currentVersion;

            VersionNumber vn = new VersionNumber(databaseInterface);
            int? currentV = vn.Read();
            // A missing version row counts as 0, so an empty database runs the script too.
            int v = (currentV == null) ? 0 : (int)currentV;   // If undefined set to zero

            int latest = LatestVersionNumber();

            // The whole embedded script runs, not just the part from v onwards. A stored version
            // equal to or above latest is returned unchanged, and nothing runs.
            if (v < latest)
            {
                RunScriptInformation vi = new RunScriptInformation(v);

                string scriptName = EmbeddedUpdateScriptNamespace + EmbeddedUpdateScript;
                RunDatabaseUpdateScript(scriptName);

                currentV = vn.Read();
                // If the script leaves no version row, NullReferenceException is thrown. The
                // re-read value is returned even if it is still below latest; OpenOrCreateDatabase
                // rejects that case.
                if (currentV == null)
                {
                    throw new NullReferenceException();
                }
                
                currentVersion = (int)currentV;
            }
            else
            {
                currentVersion = v;
            }
            return currentVersion;
        }

        private void RunDatabaseUpdateScript(string fullName)
        {
            using (Stream strm = Assembly.GetExecutingAssembly().GetManifestResourceStream(fullName))
            {
                using (TextReader sr = new StreamReader(strm))
                {
                    RunScript(sr);
                }
            }
        }

        public  void RunScript(TextReader reader)
        {
            var cmdStrBuilder = new StringBuilder();
            bool notEOF = true;

            // We need to raise query timeout period to allow all statements to complete. It is set to no limit:
            int oldCommandTimeOutPeriod = databaseInterface.CommandTimeOutPeriod;
            // NOTE:
            // In the present version of the .Net Framework, the CommandTimeout property has no upper limit.
            // However, there are version-specific implementations of UDPATE and DELETE queries that might
            // enforce downlevel limitations on timeout values. For example, Microsoft Access does not
            // allow a timeout value greater than 60 seconds.
            databaseInterface.CommandTimeOutPeriod = 0;
            // The previous timeout is restored in finally, so it comes back even when a batch
            // throws and the exception propagates.
            try
            {
                while (notEOF)
                {
                    string cmdString = reader.ReadLine();
                    if (cmdString != null)
                    {
                        // Lines are trimmed before the GO test, so an indented GO also separates
                        // batches; blank lines are still appended.
                        cmdString = cmdString.Trim();
                    }

                    // End of input (null) flushes the last batch the same way GO does, then ends
                    // the loop; for example, the lines CREATE..., GO, INSERT... run as two
                    // commands.
                    if ((cmdString == null) || (String.Compare(cmdString, "GO", true) == 0))
                    {
                        string str = cmdStrBuilder.ToString().Trim();
                        cmdStrBuilder.Remove(0, cmdStrBuilder.Length);
                        if (!string.IsNullOrEmpty(str))
                        {
                            databaseInterface.ExecuteCommand(str);
                        }
                    }
                    else
                    {
                        cmdStrBuilder.Append(cmdString);
                        cmdStrBuilder.Append(System.Environment.NewLine);
                    }
                    if (cmdString == null)
                    {
                        notEOF = false;
                    }
                }
            }
            finally
            {
                databaseInterface.CommandTimeOutPeriod = oldCommandTimeOutPeriod;
            }
        }
    }
}

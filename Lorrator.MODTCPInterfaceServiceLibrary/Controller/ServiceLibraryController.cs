/*
 * Routes the service's debug, info and error event messages to an output chosen from the
 * ServiceConfiguration given to Initialise: the configured event log when one is set, otherwise
 * the console when running as a console, otherwise a text file. A single static instance is
 * created by CreateInstance and reached through Instance. Initialise must run before any Process
 * method, since each one reads the stored configuration. Debug messages never reach the event log
 * or the file.
 */
using Lorrator.Library.DataEntities.Configuration;
using Lorrator.Library.DataEntities.Messages.Events;
using System;
using System.Diagnostics;
using System.IO;

namespace Lorrator.MODTCPInterfaceServiceLibrary.Controller
{
    internal class ServiceLibraryController
    {
        /// <summary>
        /// Replaces any earlier instance; Instance returns null until this has been called.
        /// </summary>
        public static void CreateInstance()
        {
            instance = new ServiceLibraryController();
        }
        #region Public methods
        public void Initialise(ServiceConfiguration serviceConfiguration)
        {
            this.serviceConfiguration = serviceConfiguration;
        }
        public void Stop()
        {
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Calls to this method are removed unless DEBUG is defined, so ProcessDebug does nothing
        /// in other builds.
        /// </summary>
        [Conditional("DEBUG")]
        private void DumpDebug(EventDebugMessage payload)
        {
            if (serviceConfiguration.RunningAsConsole)
            {
                OutputLine("DEBUG: ", payload.Text);
            }
        }
        #endregion

        #region Events
        public void ProcessDebug(EventDebugMessage payload)
        {
            DumpDebug(payload);
        }
        /// <summary>
        /// With no event log and no console, info messages are dropped, unlike errors, which fall
        /// back to the file.
        /// </summary>
        public void ProcessInfo(EventInfoMessage payload)
        {
            if (serviceConfiguration.Log != null)
            {
                serviceConfiguration.Log.WriteEntry(payload.Text, EventLogEntryType.Information);
            }
            else
            {
                if (serviceConfiguration.RunningAsConsole)
                {
                    OutputLine("Information : ", payload.Text);
                }
            }
        }
        public void ProcessError(EventErrorMessage payload)
        {
            if (serviceConfiguration.Log != null)
            {
                serviceConfiguration.Log.WriteEntry(payload.Text, EventLogEntryType.Error);
            }
            else
            {
                OutputLine("Error: ", payload.Text);
            }
        }
        /// <summary>
        /// The file is written only if it already exists, and any exception from the check or the
        /// append is swallowed. For example, prefix "Error: " and text "x" append a line of the
        /// form "&lt;UTC time&gt;: Error: x".
        /// </summary>
        private void OutputLine(string prefix, string text)
        {
            if (serviceConfiguration.RunningAsConsole)
            {
                if (!string.IsNullOrEmpty(prefix))
                {
                    Console.WriteLine(prefix + text);
                }
                else
                {
                    Console.WriteLine(text);
                }
            }
            else
            {
                try
                {
                    if (File.Exists(logOutput))
                    {
                        if (!string.IsNullOrEmpty(prefix))
                        {
                            File.AppendAllText(logOutput, string.Format("{0}: {1}{2}\r\n", DateTime.UtcNow, prefix, text));
                        }
                        else
                        {
                            File.AppendAllText(logOutput, string.Format("{0}: {1}\r\n", DateTime.UtcNow, text));
                        }
                    }
                }
                catch
                {
                }
            }
        }
        #endregion

        #region Properties
        internal static ServiceLibraryController Instance
        {
            get { return instance; }
        }

        #endregion

        #region Private data
        private const string logOutput = "c:\\Temp\\LPAService.txt";
        /// <summary>
        /// Set only by CreateInstance.
        /// </summary>
        static ServiceLibraryController instance;
        private ServiceConfiguration serviceConfiguration;
        #endregion
    }
}

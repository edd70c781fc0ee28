/*
 * Receives the upload thread's results and status. Each complete upload is written as CSV drop
 * files under the configured path and reported, and listener, accept and test events become info,
 * error or debug messages. The singleton is made by CreateInstance and is then given its
 * EventListener and configuration before other calls. ProcessUpload and both StartListener
 * overloads read configuration.Path or Port, so Initialise has to run first.
 */
namespace Lorrator.UploadProcessor.Control
{
    using Lorrator.Library.DataEntities.Messages.Database;
    using Lorrator.Library.DataEntities.Messages.Events;
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.MODTCPLibrary.Interfaces.Messages;
    using Lorrator.UploadLibrary;
    using System;
    using System.Collections.Generic;
    using System.Net;
    using TP.Library.Threading.Sockets;

    /// <summary>
    /// Singleton that writes each finished upload as CSV drop files in the upload path; it is only
    /// used from the upload thread.
    /// </summary>
    internal class UploadController
    {
        /// <summary>
        /// Null until CreateInstance runs.
        /// </summary>
        public static UploadController Instance { get; private set; }

        public IEventListener EventListener { get; set; }

        private UploadConfiguration configuration;

        public void Initialise(UploadConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// Writes the .csv, .cnt and .rdy files; UploadResults reports its own errors.
        /// </summary>
        internal void ProcessUpload(EndPoint remote, List<LogInfoUpload> results)
        {
            // A fresh GUID names the files of each upload, so that successive uploads get distinct
            // file names.
            Guid identifier = Guid.NewGuid();

            new UploadResults(this.configuration.Path) { EventListener = this.EventListener }.GenerateCSV(identifier, results);

            if (EventListener != null)
            {
                // Example: 3 results with Path "D:\Up\" give "Upload of 3 results from <remote>:
                // D:\Up\<guid>.csv". Path and file name are joined without a separator, so Path
                // needs its own trailing separator for the message to show a real file path.
                this.EventListener.ProcessInfo(new EventInfoMessage() { Text = string.Format("Upload of {0} results from {1}: {2}{3}.csv", results.Count, remote, this.configuration.Path, identifier) });
            }
        }

        internal void StartListener()
        {
            if (EventListener != null)
            {
                this.EventListener.ProcessInfo(new EventInfoMessage() { Text = string.Format("Upload listening on port {0}", this.configuration.Port) });
            }
        }

        /// <summary>
        /// Overload used when the listener could not start; the exception is attached to the error
        /// event.
        /// </summary>
        internal void StartListener(Exception ex)
        {
            if (EventListener != null)
            {
                this.EventListener.ProcessError(new EventErrorMessage() { Text = string.Format("Upload failed to listen on port {0}.", this.configuration.Port), Exception = ex });
            }
        }

        internal void AcceptFailed(AcceptFailedMessage payload)
        {
            if (EventListener != null)
            {
                EventListener.ProcessError(new EventErrorMessage() { Text = "Upload failed to accept connection. " + payload.Reason });
            }
        }

        public void ProcessTestMessage(TestMessage message)
        {
            if (EventListener != null)
            {
                this.EventListener.ProcessDebug(new EventDebugMessage() { Text = string.Format("Upload processor received test message: {0}", message.Message) });
            }
        }

        public static void CreateInstance()
        {
            // Repeated calls keep the first instance, so a restarted thread reuses it and only
            // replaces its listener and configuration.
            if (Instance == null)
            {
                Instance = new UploadController();
            }
        }
    }
}

/*
 * Connects the live update thread to its clients. New results go straight to CommsTalker, which
 * sends them to the connected clients. Listener start, listener failure and accept failures become
 * event messages, and each report is skipped when no EventListener is set.
 */
namespace Lorrator.LiveUpdateProcessor.Control
{
    using Lorrator.Library.DataEntities.Messages.Database;
    using Lorrator.Library.DataEntities.Messages.Events;
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.LiveUpdateProcessor.MessageBusIF;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.MODTCPLibrary.Interfaces.Messages;
    using System;
    using TP.Library.Threading.Sockets;

    /// <summary>
    /// Singleton that passes new results on to the live update clients; it is only used from the live
    /// update thread.
    /// </summary>
    internal class LiveUpdateController
    {
        public static LiveUpdateController Instance { get; private set; }

        public IEventListener EventListener { get; set; }
        /// <summary>
        /// Write-only from outside. While it is null, new results are dropped.
        /// </summary>
        public ICommsTalker CommsTalker { private get; set; }

        /// <summary>
        /// Only the port is read from it. Both StartListener overloads use it, so Initialise has to
        /// run before them.
        /// </summary>
        private LiveUpdateConfiguration configuration;

        public void Initialise(LiveUpdateConfiguration configuration)
        {
            this.configuration = configuration;
        }

        internal void ProcessNewResults(DatabaseNewResults results)
        {
            if (CommsTalker != null)
            {
                CommsTalker.Send(results);
            }
        }

        internal void StartListener()
        {
            if (EventListener != null)
            {
                this.EventListener.ProcessInfo(new EventInfoMessage() { Text = string.Format("Live update listening on port {0}", this.configuration.Port) });
            }
        }

        /// <summary>
        /// The failure overload attaches the exception to the error event.
        /// </summary>
        internal void StartListener(Exception ex)
        {
            if (EventListener != null)
            {
                this.EventListener.ProcessError(new EventErrorMessage() { Text = string.Format("Live update failed to listen on port {0}.", this.configuration.Port), Exception = ex });
            }
        }

        internal void AcceptFailed(AcceptFailedMessage payload)
        {
            if (EventListener != null)
            {
                EventListener.ProcessError(new EventErrorMessage() { Text = "Live update failed to accept connection. " + payload.Reason });
            }
        }

        public void ProcessTestMessage(TestMessage message)
        {
            if (EventListener != null)
            {
                this.EventListener.ProcessDebug(new EventDebugMessage() { Text = string.Format("Live update processor received test message: {0}", message.Message) });
            }
        }

        /// <summary>
        /// Later calls keep the existing instance. Its listener and talker are simply set again
        /// when the thread starts.
        /// </summary>
        public static void CreateInstance()
        {
            if (Instance == null)
            {
                Instance = new LiveUpdateController();
            }
        }
    }
}

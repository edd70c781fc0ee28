namespace Lorrator.MODTCP.LPService.Controller
{
    using System;
    using System.Diagnostics;
    using System.Net;

    using Lorrator.Library.DataEntities.Messages.Events;
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.MODTCPLibrary.Interfaces.Messages;

    using TP.Library.Threading.Sockets;

    /// <summary>
    ///     LPDAU processor controller.
    /// </summary>
    internal class LPServiceController
    {
        #region Fields

        /// <summary>
        ///     LPService configuration.
        /// </summary>
        private LPServiceConfiguration configuration;

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets the instance.
        /// </summary>
        public static LPServiceController Instance { get; private set; }

        /// <summary>
        ///     Gets or sets the listener for event.
        /// </summary>
        public IEventListener EventListener { get; set; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        ///     Create an instance.
        /// </summary>
        public static void CreateInstance()
        {
            // The check keeps the existing instance, so its configuration and event listener stay
            // until they are set again. The check is not synchronised and relies on being called
            // from a single thread.
            if (Instance == null)
            {
                Instance = new LPServiceController();
            }
        }

        /// <summary>
        ///     Process test message.
        /// </summary>
        /// <param name="message">Test message.</param>
        public void ProcessTestMessage(TestMessage message)
        {
            // No listener is set until ThreadStart assigns one, so messages that arrive before
            // then are dropped quietly.
            if (this.EventListener != null)
            {
                this.EventListener.ProcessDebug(new EventDebugMessage { Text = string.Format("LPService processor received test message: {0}", message.Message) });
            }
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Process a failed accept.
        /// </summary>
        /// <param name="payload">Accept failed message.</param>
        internal void AcceptFailed(AcceptFailedMessage payload)
        {
            if (this.EventListener != null)
            {
                this.EventListener.ProcessError(new EventErrorMessage { Text = "Failed to acception connection. " + payload.Reason });
            }
        }

        /// <summary>
        ///     Process a connection close
        /// </summary>
        /// <param name="remote">Remote end point.</param>
        internal void ConnectionClosed(EndPoint remote)
        {
        }

        /// <summary>
        ///     Initialise the processor.
        /// </summary>
        /// <param name="configuration">Processor configuration.</param>
        internal void Initialise(LPServiceConfiguration configuration)
        {
            // Stored so that a later listener failure report can include the port.
            this.configuration = configuration;
        }

        /// <summary>
        ///     The listener was successfully created and started.
        /// </summary>
        internal void StartListener()
        {
        }

        /// <summary>
        ///     The listener failed to start.
        /// </summary>
        /// <param name="ex">Exception that caused the failure.</param>
        internal void StartListener(Exception ex)
        {
            if (this.EventListener != null)
            {
                // The exception itself is left out of the event; only the configured port is
                // reported.
                this.EventListener.ProcessError(new EventErrorMessage { Text = string.Format("Service failed to listen on port {0}.", this.configuration.Port) });
            }
        }

        /// <summary>
        ///     Stop the processor.
        /// </summary>
        internal void Stop()
        {
        }

        /// <summary>
        ///     Process the timer.
        /// </summary>
        internal void ProcessTimer()
        {
        }

        #endregion
    }
}

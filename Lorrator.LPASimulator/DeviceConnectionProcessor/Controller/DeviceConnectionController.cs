/*
 * Turns device-server events into info and error messages for an optional listener, and passes
 * each connection's timer ticks to the shared data model. Initialise must run before either
 * StartListener overload, because both read the port from the stored configuration. Every report
 * is skipped when no EventListener is set.
 */
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using System;
using System.Net;
using TP.Library.Threading.Sockets;

namespace Lorrator.LPASimulator.DeviceConnectionProcessor.Controller
{
    /// <summary>
    /// Process-wide controller for device connections; Instance is null until CreateInstance is
    /// called.
    /// </summary>
    internal class DeviceConnectionController
    {
        /// <summary>
        /// Set only by CreateInstance and null until then; connection handlers call through it, so
        /// it must be created before any client connects.
        /// </summary>
        public static DeviceConnectionController Instance { get; private set; }

        /// <summary>
        /// Optional target for info and error text; when it is null, all reports below are dropped.
        /// </summary>
        public IEventListener EventListener { get; set; }

        public static void CreateInstance()
        {
            // Creates the instance only once; repeat calls keep the existing one.
            if (Instance == null) Instance = new DeviceConnectionController();
        }

        /// <summary>
        /// Must be set by Initialise before either StartListener overload runs, since both read its
        /// Port.
        /// </summary>
        private DeviceConnectionConfiguration configuration;

        internal void Initialise(DeviceConnectionConfiguration configuration)
        {
            this.configuration = configuration;
        }

        internal void Stop()
        {
        }


        internal void ProcessMessage(object message)
        {
        }

        internal void ProcessTimer(int timerPeriodInMilliseconds)
        {
        }


        internal void StartListener()
        {
            if (EventListener != null)
            {
                EventListener.ProcessInfo(new EventInfoMessage() { Text = string.Format("Device simulator listening on port {0}", configuration.Port) });
            }
        }

        internal void StartListener(Exception ex)
        {
            if (EventListener != null)
            {
                // Only the exception's message is reported, after the port; with port 10001 the
                // text reads "...listen on port 10001." followed by the message.
                EventListener.ProcessError(new EventErrorMessage() { Text = string.Format("Device simulator failed to listen on port {0}. {1}", configuration.Port, ex.Message) });
            }
        }

        internal void AcceptFailed(AcceptFailedMessage message)
        {
            if (EventListener != null)
            {
                EventListener.ProcessError(new EventErrorMessage() { Text = "Failed to accept connection. " + message.Reason });
            }
        }

        internal void ConnectionClosed(EndPoint remoteEndPoint)
        {
            if (EventListener != null)
            {
                EventListener.ProcessInfo(new EventInfoMessage() { Text = string.Format("Connection closed {0}", remoteEndPoint) });
            }
        }

        /// <summary>
        /// Advances the simulation bound to one connection by one timer tick.
        /// </summary>
        internal void UpdateSimulation(int timerPeriodInMilliseconds, Guid associatedSimulation)
        {
            // Nothing is advanced during shutdown or for a connection that holds no reservation.
            if (ShutdownHelper.ShuttingDown || associatedSimulation == Guid.Empty) return;
            // The data model advances the device only while this id is still reserved, so ticks
            // that arrive after release change nothing.
            DataModel.DeviceConnectionDataModel.Instance.UpdateSimulation(associatedSimulation, timerPeriodInMilliseconds);
        }
    }
}

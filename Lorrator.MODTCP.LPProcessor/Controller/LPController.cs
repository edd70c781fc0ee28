/*
 * Acts as the single shared controller that turns connection events into debug, info and error
 * event messages, forwards MODBus requests to the MODTCP listener, and on every tenth timer call
 * issues a one-register read. Its three listeners are assigned from outside after construction,
 * and each use checks them for null, so calls made before they are set produce no output.
 * Initialise must run before ProcessRegisters, which reads the configuration without a null check.
 * All callers reach the same object through Instance, so the listeners and the countdown are
 * shared state.
 */
using Lorrator.MODTCP.LPProcessor;
using Lorrator.MODTCPLibrary.Interfaces.Messages;
using System;
using TP.Library.Helpers;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.Interfaces.Messages.Test;
using Lorrator.Library.DataEntities.Messages.Test;
using Lorrator.MODTCPLibrary.DataEntites.Configuration;
using Lorrator.MODTCP.LPProcessor.MessageBusIF;
using Lorrator.Library.DataEntities.Messages.MODBus;
using static Lorrator.Library.Hardware.HardwareLayout;
using Lorrator.MODTCPLibrary.DataEntites.Messages.LP;

namespace Lorrator.MODTCP.LPProcessor.Controller
{
    internal class LPController : ITest
    {
        private static LPController instance;

		private DataServiceConfiguration configuration;
		/// <summary>
		/// Countdown for the periodic read: ProcessTimer decrements it and sends a request when it
		/// hits 0, then resets it to 10. Starting at 10, the first request goes on the tenth call,
		/// the next on the twentieth.
		/// </summary>
		private int sendTest = 10;

		public IEventListener EventListener { get; set; }
		public ICommsListener CommsListener { get; set; }
		public IMODTCPListener MODTCPListener { get; set; }

		public void Initialise(DataServiceConfiguration configuration)
        {
			this.configuration = configuration;
		}

		/// <summary>
		/// The four connection handlers map severity as connection info to debug, warning to info,
		/// failure to error and closed to info.
		/// </summary>
		public void ProcessConnectionInfo(string message)
		{
			EventDebugMessage info = new EventDebugMessage();
			info.Text = string.Format("Connection to LP Service: {0}", message);

			if (EventListener != null)
				EventListener.ProcessDebug(info);
		}

		public void ProcessConnectionWarning(string reason)
		{
			EventInfoMessage info = new EventInfoMessage();
			info.Text = string.Format("Connection to LP Service warning: {0}", reason);

			if (EventListener != null)
				EventListener.ProcessInfo(info);
		}

		public void ProcessConnectionFailure(string reason)
		{
			EventErrorMessage error = new EventErrorMessage();
			error.Text = string.Format("Lost connection to LP Service: {0}", reason);

			if (EventListener != null)
				EventListener.ProcessError(error);
		}

		public void ProcessConnectionClosed()
		{
			EventInfoMessage info = new EventInfoMessage();
			info.Text = "Disconnected from LP Service";

			if (EventListener != null)
				EventListener.ProcessInfo(info);
		}

		public void ProcessTimer()
        {
			if (MODTCPListener != null)
			{
				// The decrement sits inside the listener check, so the countdown pauses while no
				// MODTCP listener is set.
				if (--sendTest == 0)
				{
					sendTest = 10;
					// Reads one holding register from address 0, since UInt16.MinValue is 0.
					MODBusRequest request = new MODBusRequest();
					request.Read = true;
					request.Type = Function.Registers;
					request.Start = UInt16.MinValue;
					request.Quantity = 1;
					MODTCPListener.ProcessRequest(request);
				}
			}
		}

		public void Stop()
		{

		}

		/// <summary>
		/// Only MODBusRequest objects are passed on; anything else, including null, is dropped
		/// without a message.
		/// </summary>
		public void ProcessReceived(object message)
		{
			if (message is MODBusRequest)
			{
				if (MODTCPListener != null)
					MODTCPListener.ProcessRequest((MODBusRequest)message);
			}
		}

		public void ProcessTestMessage(TestMessage message)
        {
            EventDebugMessage debug = new EventDebugMessage();
            debug.Text = string.Format("LP processor received test message: {0}", message.Message);

			if (EventListener != null)
				EventListener.ProcessDebug(debug);
        }

        /// <summary>
        /// The response is serialised to XML text and emitted as a debug event only when
        /// DisplayResponse is set; a null configuration here throws NullReferenceException.
        /// </summary>
        internal void ProcessRegisters(MODBusResponse message)
        {
			if (configuration.DisplayResponse)
			{
				if (EventListener != null)
					EventListener.ProcessDebug(new EventDebugMessage { Text = XmlHelper.ToString(message) });
			}
		}

        internal void ProcessMODTCPConnectedMessage(MODTCPConnectedMessage message)
        {

        }

        internal void ProcessMODTCPDisconnectedMessage(MODTCPDisconnectedMessage message)
        {

        }

        /// <summary>
        /// Created lazily on first access and kept for the life of the process, so the router, the
        /// thread and the folder scan all share one controller.
        /// </summary>
        public static LPController Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LPController();
                }
                return instance;
            }
        }
    }
}

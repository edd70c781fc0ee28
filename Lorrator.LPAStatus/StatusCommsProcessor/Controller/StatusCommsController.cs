/*
 * Receives connection events and decoded payloads from the comms thread and forwards them.
 * Connection changes go to the connection listener and the discovery talker, a connect request
 * goes to the comms talker, and device or status data go to the shared status data model. The
 * payload type is resolved at runtime through a dynamic call that picks the matching Received
 * overload, with the object overload taking anything else. The single instance comes from
 * CreateInstance, and the owning thread sets its talker and listener properties before use.
 */
namespace Lorrator.LPAStatus.StatusCommsProcessor.Controller
{
	using Lorrator.LPAServiceDiscoveryLibrary.ServiceDiscoveryProcessor.Interfaces;
	using Lorrator.LPAStatus.DataModel;
	using Lorrator.LPAStatus.StatusCommsProcessor.Interfaces;
	using Lorrator.LPAStatus.StatusCommsProcessor.Messages;
	using Lorrator.StatusLibrary.DataEntities;

	internal class StatusCommsController
	{
		internal IStatusCommsTalker CommsTalker { get; set; }

		public IConnectionListener ConnectionListener { get; set; }

		public IDiscoveryTalker DiscoveryTalker { get; set; }

		internal void Initialise()
		{

		}

		internal void Stop()
		{
		}

		internal void ProcessConnectionInfo(string msg)
		{
		}

		internal void ProcessConnectionWarning(string msg)
		{
		}

		internal void ProcessConnectionFailure(string msg)
		{
		}

		internal void ProcessConnectionClosed()
		{
		}

		/// <summary>
		/// Each collaborator is null-checked, so this works before the owning thread has set either
		/// one.
		/// </summary>
		internal void Disconnected()
		{
			if (ConnectionListener != null)
			{
				ConnectionListener.ConnectedToService(false);
			}

			if (DiscoveryTalker != null)
			{
				DiscoveryTalker.LostCommsToService();
			}
		}

		internal void Connected()
		{
			if (ConnectionListener != null)
			{
				ConnectionListener.ConnectedToService(true);
			}
		}

		internal void ProcessTimer()
		{
		}

		/// <summary>
		/// The dynamic argument makes overload resolution happen on the payload's runtime type;
		/// e.g. a StatusCollection lands in Received(StatusCollection), an unrecognised type in
		/// Received(object).
		/// </summary>
		internal void ProcessReceived(dynamic payload)
		{
			Received(payload);
		}

		private void Received(object payload)
		{
		}

		private void Received(ConnectToStatusService payload)
		{
			if (CommsTalker != null)
			{
				CommsTalker.Connect(payload.StatusService);
			}
		}

		private void Received(DeviceInformation payload)
		{
			// Exceptions from the update are swallowed so they do not propagate back into the
			// comms thread's dispatch loop.
			try
			{
				DataModelLocator.ServiceStatusDataModel.Update(payload);
			}
			catch
			{
			}
		}

		private void Received(StatusCollection payload)
		{
			try
			{
				DataModelLocator.ServiceStatusDataModel.Update(payload);
			}
			catch
			{
			}
		}

		internal static StatusCommsController Instance;

		/// <summary>
		/// Only the first call creates the instance; later calls keep it along with any properties
		/// already set on it.
		/// </summary>
		public static void CreateInstance()
		{
			if (Instance == null)
			{
				Instance = new StatusCommsController();
			}
		}
	}
}

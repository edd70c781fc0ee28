/*
 * Drives one MODBus device connection through a chain of state objects. The owner calls Initialise
 * once, then forwards timer ticks, connect results, disconnects and received data; each state
 * returns the state to use next, and UpdateState applies it. The StateParams built in the
 * constructor are shared by every state. Because ControlInterface is this object, states call back
 * through the explicit IControlInterface members, which pass connect, disconnect and send requests
 * to the command listener along with the shared ConnectionInfo. Connect and Disconnected report
 * device status before the current state sees the event.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.Library.Hardware;
using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
	internal class ConnectionControl : IControlInterface
	{
		IStateProcessing state;

		IMODCommand commandListener;

		string path;

		byte unitID;

		public StateParams StateParams { get; private set; }

		public ConnectionControl(byte unitID, IMODCommand commandListener, ConnectionParams connectionParams, MODBusConnectRequest request, string path, int readTimeout)
		{
			this.unitID = unitID;

			// ControlInterface is set to this object, so any state's Connect, Disconnect or Send
			// call comes back into the explicit interface members below.
			StateParams = new StateParams
			{
				ConnectionInfo = new ConnectionInfo
				{
					Address = request.EquipmentAddress.ToString(),
					Protocol = request.Protocol,
					DeviceID = request.DeviceID,
					ReadTimeout = readTimeout,
				},
				ControlInterface = this,
				DatabaseInterface = connectionParams.DatabaseInterface,
				DeviceInfo = new DeviceInfo(request.DeviceID, request.SubstituteID),
				EventListener = connectionParams.EventListener,
				StatusListener = connectionParams.StatusListener,
			};

			this.commandListener = commandListener;
			this.path = path;
		}

		public void Initialise()
		{
			state = new BootState();
			state.Initialise(StateParams);
		}

		void UpdateState(IStateProcessing newState)
		{
			// A null result, or the current instance, keeps the state as it is and does not run
			// Initialise again; a different object is initialised exactly once, with the shared
			// StateParams.
			if (newState != null && newState != state)
			{
				state = newState;
				state.Initialise(StateParams);
			}
		}

		public void ProcessTimer(int elapsedMilliseconds)
		{
			// Until Initialise has run, state is null and timer ticks are dropped; the same guard
			// applies to the other event handlers.
			if (state != null)
			{
				UpdateState(state.ProcessTimer(elapsedMilliseconds));
			}
		}

		public void Connect(bool success, string reason)
		{
			// Reports Connected, or Disconnected when the attempt failed, before the state handles it.
			if (StateParams != null && StateParams.StatusListener != null)
			{
				StateParams.StatusListener.Device(new DeviceState
				{
					ID = StateParams.Identifier,
					State = success ? DeviceState.ConnectionState.Connected : DeviceState.ConnectionState.Disconnected,
				});
			}

			if (state != null)
			{
				UpdateState(state.Connected(success, reason));
			}
		}

		public void Disconnected(string reason)
		{
			if (StateParams != null && StateParams.StatusListener != null)
			{
				StateParams.StatusListener.Device(new DeviceState
				{
					ID = StateParams.Identifier,
					State = DeviceState.ConnectionState.Disconnected,
				});
			}

			if (state != null)
			{
				UpdateState(state.Disconnected(reason));
			}
		}

		public void Received(object data)
		{
			if (state != null)
			{
				UpdateState(state.Received(data));
			}
		}

		string IControlInterface.Path
		{
			get
			{
				return path;
			}
		}

		void IControlInterface.Connect()
		{
			// With no command listener, connect, disconnect and send requests are silently
			// ignored.
			if (commandListener != null)
			{
				commandListener.Connect(StateParams.ConnectionInfo, this);
			}
		}

		void IControlInterface.Disconnect()
		{
			if (commandListener != null)
			{
				commandListener.Disconnect(StateParams.ConnectionInfo);
			}
		}

		void IControlInterface.Send(MODBusRequest data)
		{
			if (commandListener != null)
			{
				commandListener.Send(StateParams.ConnectionInfo, data);
			}
		}

		string IControlInterface.Device
		{
			get
			{
                // The text is the address, a colon, then the protocol.
                return string.Format("{0}:{1}", StateParams.ConnectionInfo.Address, StateParams.ConnectionInfo.Protocol);
			}
		}
	}
}

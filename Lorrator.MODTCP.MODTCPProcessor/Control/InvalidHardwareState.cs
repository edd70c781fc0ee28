/*
 * Parks a device whose software was rejected. Initialise disconnects, reports the device as
 * Unusable and starts a 60-second countdown. Connection events and data are ignored by returning
 * this. When the countdown runs out, the state reconnects and restarts at FirstReadState.
 */
using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
	internal class InvalidHardwareState : IStateProcessing
	{
		int retryTime;

		StateParams stateParams;

		public IStateProcessing Connected(bool success, string reason)
		{
			return this;
		}

		public IStateProcessing Disconnected(string reason)
		{
			return this;
		}

		public void Initialise(StateParams stateParams)
		{
			this.stateParams = stateParams;

			stateParams.ControlInterface.Disconnect();

			if (stateParams.StatusListener != null)
			{
				stateParams.StatusListener.Device(new DeviceState
				{
					ID = stateParams.Identifier,
					State = DeviceState.ConnectionState.Unusable,
				});
			}

			// The countdown is in milliseconds; with 1000 ms ticks it reaches zero on the sixtieth
			// tick.
			retryTime = 60000;
		}

		public IStateProcessing ProcessTimer(int elapsedMilliseconds)
		{
			IStateProcessing returnState;

			retryTime -= elapsedMilliseconds;

			if (retryTime <= 0)
			{
				// The reconnect is requested before the new state is returned; FirstReadState then
				// sends its read as part of its own setup.
				stateParams.ControlInterface.Connect();

				returnState = new FirstReadState();
			}
			else
			{
				returnState = this;
			}

			return returnState;
		}

		public IStateProcessing Received(object received)
		{
			return this;
		}
	}
}

/*
 * Handles the first read after connecting. Configure sends a register read at once. The first
 * response reports the device's address and test duration. Once a hardware serial number is known,
 * control moves to downloading all results; until then the inherited 200 ms polling continues.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
	internal class FirstReadState : ReadNormalState
	{
		protected override void Configure()
		{
			base.Configure();

			SendRegisterRequest();
		}

		protected override void PreProcessResponse(MODBusResponse payload)
		{
			if (StateParams.StatusListener != null)
			{
				StateParams.StatusListener.Device(new StatusLibrary.DataEntities.DeviceAddress
				{
					ID = StateParams.Identifier,
					Address = StateParams.ConnectionInfo.Address,
					TestDuration = StateParams.DeviceInfo.TestDuration,
				});
			}
		}

		protected override IStateProcessing ProcessedResponse()
		{
			IStateProcessing returnState = null;

			// Returning null keeps this state, so polling repeats until the serial number has been
			// read.
			if (StateParams.DeviceInfo.HardwareSerialNumber.HasValue)
			{
				returnState = new ReadResultsState(ReadResultsState.DownloadType.All);
			}

			return returnState;
		}
	}
}

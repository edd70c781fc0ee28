/*
 * Serves as the base for states that poll a block of holding registers. The single read request
 * built in Configure is reused, with a new transaction ID each time. Each read response updates
 * DeviceInfo and checks the software. If software is invalid the state hands over to
 * InvalidHardwareState; otherwise the subclass picks the next state, or any pending register write
 * is sent, or the next poll is scheduled 200 ms later. A write acknowledgement sends the next
 * write, or reads again at once.
 */
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.Library.DataEntities.Messages.MODBus;
using static Lorrator.Library.Hardware.HardwareLayout;
using System;
using System.Diagnostics;
using System.Linq;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
	internal abstract class ReadNormalState : BaseState
	{
		MODBusRequest request;

		public ReadNormalState()
		{
		}

		protected override void Configure()
		{
			request = new MODBusRequest
			{
				Read = true,
				Type = Function.HoldingRegisters,
				UnitID = StateParams.DeviceInfo.DeviceID,
				Start = StartRegister,
				Quantity = ReadCount,
			};
		}

		IStateProcessing TimerDelayAction()
		{
			SendRegisterRequest();

			return null;
		}

		protected abstract IStateProcessing ProcessedResponse();

		protected void SendRegisterRequest()
		{
			// Post-increment gives this request the current ID and advances the counter for the
			// next one.
			request.TransactionID = TransactionID++;

			SendWithReconnect(request);
		}

		protected bool SendWriteRequest()
		{
			bool wasRequest = false;

			int first, quantity;

			// A null array means there is nothing to write, so no request goes out and false is
			// returned.
			ushort[] newRegisters = StateParams.DeviceInfo.ChangedRegisters(out first, out quantity);

			if (newRegisters != null)
			{
				MODBusRequest write = new MODBusRequest
				{
					Read = false,
					Type = Function.HoldingRegisters,
					UnitID = StateParams.DeviceInfo.DeviceID,
					Start = (ushort)first,
					Quantity = (ushort)quantity,
					Values = newRegisters.ToList(),
				};

				SendWithReconnect(write);

				wasRequest = true;
			}

			return wasRequest;
		}

		protected override IStateProcessing HasConnected()
		{
			// A fresh connection is read straight away rather than waiting for the timer.
			SendRegisterRequest();

			return null;
		}

		public override IStateProcessing Received(object received)
		{
			IStateProcessing returnState = null;

			// Cancelling the pending poll first stops it firing on top of this response; each path
			// that wants polling to continue re-arms it.
			TimeElapsedAction = null;

			try
			{
				if (received != null)
				{
					// The dynamic cast selects the MODBusResponse overload at runtime, and the
					// object overload for any other type.
					returnState = Visit((dynamic)received);
				}
			}
			catch (Exception e)
			{
				string msg = string.Format("Problem during ProcessReceived in MODTCPController: {0}", e.Message);

				if (StateParams.EventListener != null)
				{
					StateParams.EventListener.ProcessDebug(new EventDebugMessage { Text = msg });
				}

				Trace.WriteLine(msg);

				// The poll cancelled above is set up again, so polling goes on.
				Duration = 200;
				TimeElapsedAction = TimerDelayAction;
			}

			return returnState;
		}

		/// <summary>
		/// Unrecognised payloads are logged by type name and the state is kept, but polling stays
		/// stopped because the timer action was cleared.
		/// </summary>
		IStateProcessing Visit(object payload)
		{

			string msg = string.Format("MODTCP Controller unknown payload: {0}", payload.GetType().Name);

			if (StateParams.EventListener != null)
			{
				StateParams.EventListener.ProcessDebug(new EventDebugMessage { Text = msg });
			}

			Trace.WriteLine(msg);

			return null;
		}

		IStateProcessing Visit(MODBusResponse payload)
		{
			IStateProcessing returnState = null;

			if (payload.Read)
			{
				if (StateParams.DeviceInfo != null)
				{
					// A read with no values skips the register update and the checks, but still
					// reaches the polling step below.
					if (payload.Values != null)
					{
						ushort[] registers = payload.Values.ToArray();

						StateParams.DeviceInfo.UpdateRegisters(StartRegister, ReadCount, registers);

						StateParams.DeviceInfo.Normal();

						PreProcessResponse(payload);

						// The software check runs after PreProcessResponse, so a subclass's report
						// is sent even for a device that is then rejected.
						if (!StateParams.DeviceInfo.ValidSoftware)
						{
							if (StateParams.EventListener != null)
							{
								StateParams.EventListener.ProcessError(new EventErrorMessage
								{
									Text = string.Format("Invalid software version on device {0}", StateParams.ConnectionInfo.Address),
								});
							}

							returnState = new InvalidHardwareState();
						}
						else
						{
							returnState = ProcessedResponse();
						}
					}
				}
				else
				{
					returnState = ProcessedResponse();
				}

				if (returnState == null)
				{
					if (StateParams.DeviceInfo.TestDateTime != null)
					{
						TimeSpan span = (DateTime.UtcNow - (DateTime)StateParams.DeviceInfo.TestDateTime);
						int diff = (int)span.TotalSeconds;

						// The device clock is corrected when it is 5 s or more from UTC. (int)
						// truncates, so a 4.9 s gap gives 4 and is left alone. A device 5 s ahead
						// gives -5 and queues a time update.
						if (diff > 4 || diff < -4)
						{
							StateParams.DeviceInfo.AddWriteAction(new WriteMessages.UpdateTime());
						}
					}

					StateParams.DeviceInfo.ProcessWriteActions();

					bool success = true;

					if (StateParams.DeviceInfo.NeedToWrite)
					{
						// When a write goes out, success becomes false and no poll is scheduled;
						// the write's acknowledgement, handled below, continues the cycle.
						success = (!SendWriteRequest());
					}

					if (success)
					{
						Duration = 200;
						TimeElapsedAction = TimerDelayAction;
					}
				}
			}
			else
			{
				// For a write acknowledgement, the pending write is cleared and queued actions are
				// run. The next changed block is then sent, or, if nothing is left, the registers
				// are read again with no 200 ms delay.
				StateParams.DeviceInfo.ResetWrite();

				StateParams.DeviceInfo.ProcessWriteActions();

				bool success = true;

				if (StateParams.DeviceInfo.NeedToWrite)
				{
					success = (!SendWriteRequest());
				}

				if (success)
				{
					SendRegisterRequest();
				}
			}

			return returnState;
		}

		/// <summary>
		/// Hook run on each read response that has values, after the registers are updated and
		/// before the software check; it does nothing by default.
		/// </summary>
		protected virtual void PreProcessResponse(MODBusResponse payload)
		{
		}
	}
}

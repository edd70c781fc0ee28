using Lorrator.Library.DataEntities.Messages.Bus;

namespace Lorrator.Library.Interfaces.Bus
{
	/// <summary>
	/// IMessagePackage interface
	/// </summary>
	public interface IMessagePackage
	{
		/// <summary>
		/// ProcessMessage
		/// </summary>
		/// <param name="message"></param>
		void ProcessMessage(GenericMessage message);

		/// <summary>
		/// Start
		/// </summary>
		/// <param name="messageContextSwitch"></param>
		void Start(IMessageContextSwitch messageContextSwitch);

		/// <summary>
		/// Stop
		/// </summary>
		void Stop();

		/// <summary>
		/// StopPriority
		/// </summary>
		int StopPriority { get; }
	}
}

using Lorrator.Library.DataEntities.Messages.Events;

namespace Lorrator.MODTCPLibrary.Interfaces.Messages
{
	/// <summary>
	/// IEventListener interface
	/// </summary>
	public interface IEventListener
	{
		/// <summary>
		/// ProcessDebug
		/// </summary>
		/// <param name="message"></param>
		void ProcessDebug(EventDebugMessage message);

		/// <summary>
		/// ProcessInfo
		/// </summary>
		/// <param name="message"></param>
		void ProcessInfo(EventInfoMessage message);

		/// <summary>
		/// ProcessError
		/// </summary>
		/// <param name="message"></param>
		void ProcessError(EventErrorMessage message);
	}
}

using Lorrator.Library.DataEntities.Messages.Bus;

namespace Lorrator.Library.Interfaces.Bus
{
	/// <summary>
	/// IMessageContextSwitch interface
	/// </summary>
	public interface IMessageContextSwitch
	{
		/// <summary>
		/// RouteMessage
		/// </summary>
		/// <param name="message"></param>
		void RouteMessage(GenericMessage message);
	}
}

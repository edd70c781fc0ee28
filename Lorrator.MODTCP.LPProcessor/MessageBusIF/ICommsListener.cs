/*
 * Single entry point for passing a received message inward.
 */
namespace Lorrator.MODTCP.LPProcessor.MessageBusIF
{
	internal interface ICommsListener
	{
		void Receive(object message);
	}
}

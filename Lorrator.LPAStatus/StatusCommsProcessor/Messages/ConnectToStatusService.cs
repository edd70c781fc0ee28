/*
 * Queued request for the comms thread to connect to a discovered status service endpoint.
 */
namespace Lorrator.LPAStatus.StatusCommsProcessor.Messages
{
	using System.Net;
	using Lorrator.StatusLibrary.DataEntities;

	internal class ConnectToStatusService
	{
		public IPEndPoint StatusService { get; set; }
	}
}

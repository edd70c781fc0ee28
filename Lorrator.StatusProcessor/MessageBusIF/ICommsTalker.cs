/*
 * Lets StatusController send device snapshots or result collections to one client endpoint, or to
 * every client when the endpoint is null.
 */
namespace Lorrator.StatusProcessor.MessageBusIF
{
    using Lorrator.StatusLibrary.DataEntities;
    using System.Collections.Generic;

    internal interface ICommsTalker
    {
        void Send(System.Net.EndPoint connection, List<DeviceInformation> deviceList);
        void Send(System.Net.EndPoint connection, StatusCollection results);
    }
}

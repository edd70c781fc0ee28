/*
 * Maps bus payloads to StatusController handlers. StatusThread calls Visit with dynamic arguments,
 * so the overload matching the payload's runtime type is chosen. A payload with no matching
 * overload falls to the object version, which only writes a trace line.
 */
namespace Lorrator.StatusProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.StatusLibrary.DataEntities;
    using Lorrator.StatusProcessor.Control;
    using System.Diagnostics;

    internal class StatusMessageRouter
    {
        internal void Visit(object payload)
        {
            Trace.WriteLine("Status Message Router unknown payload : " + payload.GetType().ToString());
        }

        internal void Visit(DeviceAddress payload)
        {
            StatusController.Instance.ProcessDeviceAddress(payload);
        }

        internal void Visit(DeviceStatus payload)
        {
            StatusController.Instance.ProcessDeviceStatus(payload);
        }

        internal void Visit(DeviceState payload)
        {
            StatusController.Instance.ProcessDeviceState(payload);
        }

        internal void Visit(DeviceTesting payload)
        {
            StatusController.Instance.ProcessDeviceTesting(payload);
        }

        /// <summary>
        /// A StatusCollection is treated as new database results, stored against its device and
        /// rebroadcast to clients.
        /// </summary>
        internal void Visit(StatusCollection payload)
        {
            StatusController.Instance.ProcessDatabaseNewResults(payload);
        }

        internal void Visit(TestMessage payload)
        {
            StatusController.Instance.ProcessTestMessage(payload);
        }
    }
}

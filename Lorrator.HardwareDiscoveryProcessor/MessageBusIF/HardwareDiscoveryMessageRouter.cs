/*
 * Routes bus payloads by their runtime type: a TestMessage goes to the hardware discovery
 * controller, and any other payload is only traced with its type name.
 */
using Lorrator.HardwareDiscoveryProcessor.Controller;
using Lorrator.Library.DataEntities.Messages.Test;
using System;
using System.Diagnostics;

namespace Lorrator.HardwareDiscoveryProcessor.MessageBusIF
{
    public class HardwareDiscoveryMessageRouter
    {
        internal void Visit(Object payload)
        {
            Trace.WriteLine("Hardware Discovery Message Router unknown payload : " + payload.GetType().ToString());
        }

        internal void Visit(TestMessage payload)
        {
            HardwareDiscoveryController.Instance.ProcessTestMessage(payload);
        }
    }
}

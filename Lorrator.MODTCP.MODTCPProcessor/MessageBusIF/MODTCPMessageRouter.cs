/*
 * Visit overloads dispatch a bus payload by its type. Each of the four known message types goes to
 * its matching method on the MODTCPController singleton. The object overload, taken for any
 * payload without a closer match, only writes the payload's type name to the trace output.
 */
using System.Diagnostics;
using Lorrator.Library.DataEntities.Messages.Test;
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.MODTCP.MODTCPProcessor.Control;

namespace Lorrator.MODTCP.MODTCPProcessor.MessageBusIF
{
    class MODTCPMessageRouter
    {
        internal void Visit(object payload)
        {
            Trace.WriteLine("MODTCP Message Router unknown payload : " + payload.GetType().ToString());
        }

        internal void Visit(TestMessage payload)
        {
            MODTCPController.Instance.ProcessTestMessage(payload);
        }

        internal void Visit(MODBusRequest payload)
        {
            MODTCPController.Instance.ProcessRequest(payload);
        }

        internal void Visit(MODBusConnectRequest payload)
        {
            MODTCPController.Instance.ProcessConnectRequest(payload);
        }

        internal void Visit(MODBusDatabaseAvailable payload)
        {
            MODTCPController.Instance.ProcessDatabaseAvailable(payload);
        }
    }
}

/*
 * Dispatches payloads taken from ServiceLibraryThread's queue. The thread calls Visit through
 * dynamic, so the overload is chosen from the payload's runtime type. Debug, info and error events
 * go to the matching method of the ServiceLibraryController singleton, which the thread creates
 * when it starts. Any other payload type falls to the object overload and is only written to the
 * trace.
 */
using System.Diagnostics;
using Lorrator.Library.DataEntities.Messages.BusAddresses;
using Lorrator.Library.DataEntities.Messages.Events;
using Lorrator.MODTCPInterfaceServiceLibrary.Controller;

namespace Lorrator.MODTCPInterfaceServiceLibrary.MessageBusIF
{
    using System.Diagnostics;

    class ServiceLibraryMessageRouter
    {
        public ServiceLibraryMessageRouter()
        {
        }

        internal void Visit(object payload)
        {
            Trace.WriteLine("Service Library Message Router has unknown payload : " + payload.GetType().ToString());
        }

        #region Visitor pattern

        internal void Visit(EventDebugMessage payload)
        {
            ServiceLibraryController.Instance.ProcessDebug(payload);
        }

        internal void Visit(EventInfoMessage payload)
        {
            ServiceLibraryController.Instance.ProcessInfo(payload);
        }

        internal void Visit(EventErrorMessage payload)
        {
            ServiceLibraryController.Instance.ProcessError(payload);
        }

        #endregion

    }
}

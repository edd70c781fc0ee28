/*
 * Routes bus payloads taken off the database thread's queue. The caller's dynamic dispatch picks
 * the Visit overload that matches the payload's runtime type, and each known type goes to the
 * DatabaseController singleton.
 */
namespace Lorrator.DatabaseProcessor.MessageBusIF
{
    using Lorrator.DatabaseProcessor.Control;
    using Lorrator.Library.DataEntities.Messages.Database;
    using Lorrator.Library.DataEntities.Messages.Test;
    using System.Diagnostics;

    internal class DatabaseMessageRouter
    {
        /// <summary>
        /// Fallback for payload types with no more specific overload; it only traces the type name.
        /// </summary>
        internal void Visit(object payload)
        {
            Trace.WriteLine("Database Message Router unknown payload : " + payload.GetType().ToString());
        }

        /// <summary>
        /// New results read from a device by the MODTCP processor.
        /// </summary>
        internal void Visit(DatabaseNewResults payload)
        {
            DatabaseController.Instance.ProcessNewResults(payload);
        }

        internal void Visit(TestMessage payload)
        {
            DatabaseController.Instance.ProcessTestMessage(payload);
        }
    }
}

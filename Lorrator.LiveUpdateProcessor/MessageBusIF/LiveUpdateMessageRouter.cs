namespace Lorrator.LiveUpdateProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Database;
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.LiveUpdateProcessor.Control;
    using System.Diagnostics;

    /// <summary>
    /// Visitor target for dynamic dispatch: the run-time payload type picks the overload.
    /// </summary>
    internal class LiveUpdateMessageRouter
    {
        internal void Visit(object payload)
        {
            Trace.WriteLine("Live Update Message Router unknown payload : " + payload.GetType().ToString());
        }

        /// <summary>
        /// New results, sent by the database processor through LiveUpdateFactory.
        /// </summary>
        internal void Visit(DatabaseNewResults payload)
        {
            LiveUpdateController.Instance.ProcessNewResults(payload);
        }

        internal void Visit(TestMessage payload)
        {
            LiveUpdateController.Instance.ProcessTestMessage(payload);
        }
    }
}

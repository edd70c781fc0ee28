namespace Lorrator.UploadProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Test;
    using Lorrator.UploadProcessor.Control;
    using System.Diagnostics;

    /// <summary>
    /// Visitor target for dynamic dispatch; uploads come from the clients, so the bus brings only the
    /// test message.
    /// </summary>
    internal class UploadMessageRouter
    {
        internal void Visit(object payload)
        {
            Trace.WriteLine("Upload Message Router unknown payload : " + payload.GetType().ToString());
        }

        internal void Visit(TestMessage payload)
        {
            UploadController.Instance.ProcessTestMessage(payload);
        }
    }
}

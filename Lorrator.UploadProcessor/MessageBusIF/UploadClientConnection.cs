/*
 * Collects the pages of one client's upload and hands the full result list to UploadController
 * once enough entries have arrived. The base connection decodes received data with
 * UploadProtocolHandler and passes each object to ProcessData. ProcessData dispatches on the
 * object's runtime type: an UploadInfo page is accumulated, and anything else fails the
 * connection.
 */
namespace Lorrator.UploadProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Database;
    using Lorrator.MODTCPLibrary.Network;
    using Lorrator.UploadLibrary;
    using Lorrator.UploadProcessor.Control;
    using System.Collections.Generic;
    using TP.Library.Sockets.Connection;
    using TP.Library.Threading;
    using TP.Library.Threading.Sockets;

    /// <summary>
    /// One uploading client; its pages are gathered until they reach the total the client gave.
    /// </summary>
    internal class UploadClientConnection : BaseServerClientConnection
    {
        private List<LogInfoUpload> results = new List<LogInfoUpload>();

        public UploadClientConnection(ServerSocket socket, ThreadQueue<SocketMessage> serverQueue)
            : base(socket, serverQueue, new UploadProtocolHandler())
        {
        }

        protected override void ProcessData(object receivedData)
        {
            Process((dynamic)receivedData);
        }

        internal void Process(UploadInfo page)
        {
            // A page that starts at 0 begins a new upload.
            if (page.Start == 0)
            {
                this.results.Clear();
            }

            if (page.LogInfoList != null)
            {
                this.results.AddRange(page.LogInfoList);
            }

            // Example: pages of 50 entries with Total 120 arrive at Start 0, 50 and 100; after the
            // third page the list holds 150, which meets the total, so it is handed over. A Total
            // of 0 hands over the first page at once.
            if (this.results.Count >= page.Total)
            {
                UploadController.Instance.ProcessUpload(this.Remote, this.results);
                // A new list is made instead of calling Clear, because the controller was given
                // the old one.
                this.results = new List<LogInfoUpload>();
            }
        }

        internal void Process(object obj)
        {
            FailConnection(UnknownMessage, obj.GetType().ToString());
        }
    }
}

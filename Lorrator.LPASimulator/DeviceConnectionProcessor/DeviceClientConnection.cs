/*
 * Handles one client connection of the device server. Received data is sent by its runtime type to
 * a Process overload: strings are ignored, MODBus requests are answered, and any other type fails
 * the connection. The first request tries to reserve the device named by its unit ID and keeps the
 * Guid it gets back, and closing the connection releases that reservation. Reads return the
 * device's register snapshot, and writes are echoed.
 */
using Lorrator.Library.DataEntities.Messages.MODBus;
using Lorrator.LPASimulator.DataModel;
using Lorrator.LPASimulator.DeviceConnectionProcessor.Controller;
using Lorrator.LPASimulator.DeviceDiscoveryProcessor.Messages;
using Lorrator.MODTCPLibrary.Network;
using System.Net;
using TP.Library.ProtocolHandlers;
using TP.Library.Sockets.Connection;
using TP.Library.Threading;
using TP.Library.Threading.Sockets;

namespace Lorrator.LPASimulator.DeviceConnectionProcessor
{
    internal class DeviceClientConnection : BaseServerClientConnection
    {
        /// <summary>
        /// Stays Guid.Empty until a reservation succeeds; while it is empty, each request tries to
        /// reserve again.
        /// </summary>
        public System.Guid AssociatedSimulation { get; private set; }

        public DeviceClientConnection(ServerSocket socket, ThreadQueue<SocketMessage> serverQueue, DataProtocolHandler dataProtocolHandler) : base(socket, serverQueue, dataProtocolHandler)
        {
            AssociatedSimulation = System.Guid.Empty;
        }

        /// <summary>
        /// No setup is done here; the reservation waits for the first MODBus request.
        /// </summary>
        protected override void NewClient()
        {
        }

        protected override void ConnectionClosed(EndPoint remoteEndPoint)
        {
            DeviceConnectionController.Instance.ConnectionClosed(remoteEndPoint);
            // ReleaseDevice ignores Guid.Empty, so a connection that never reserved a device
            // releases nothing.
            DeviceConnectionDataModel.Instance.ReleaseDevice(AssociatedSimulation);
        }

        protected override void ProcessData(object receivedData)
        {
            // The dynamic cast picks the most specific Process overload at runtime, using object
            // as the fallback.
            Process((dynamic)receivedData);
        }

        private ushort transactionID = 1;

        internal void Process(object obj)
        {
            // Closes the connection, giving the received type's name.
            FailConnection("Unknown message", obj.GetType().ToString());
        }

        internal void Process(string obj)
        {
        }

        internal void Process(MODBusRequest obj)
        {
            var dataModel = DeviceConnectionDataModel.Instance;

            // Runs before the unit check, so an unknown unit ID yields Guid.Empty and is tried
            // again on the next request.
            if (AssociatedSimulation == System.Guid.Empty) AssociatedSimulation = dataModel.ReserveDevice(obj.UnitID);

            //first check to see if unit ID is known
            var device = dataModel.GetDevice(obj.UnitID);
            if (device == null)
            {
                Send(InvalidUnitIDResponse(obj));
                return;
            }

            MODBusResponse response;
            if (obj.Read)
            {
                // A request for 512 registers is answered with 512 zeros at the requested start,
                // not with register values.
                if (obj.Quantity == 512)
                {
                    response = new MODBusResponse()
                    {
                        CRCError = false,
                        Quantity = obj.Quantity,
                        Start = obj.Start,
                        Read = true,
                        TransactionID = obj.TransactionID,
                        UnitID = obj.UnitID,
                        Values = new System.Collections.Generic.List<ushort>(),
                        DownloadStructureSize = 0
                    };
                    for (ushort index = 0; index < response.Quantity; index++) response.Values.Add(0);
                }
                else
                {
                    // Start is always 0 and all register values are sent. Missing entries up to
                    // Quantity are padded with zeros; for example, a Quantity of 125 gives the
                    // snapshot followed by 2 zeros.
                    response = new MODBusResponse()
                    {
                        CRCError = false,
                        Quantity = obj.Quantity,
                        Start = 0,
                        Read = true,
                        TransactionID = obj.TransactionID,
                        UnitID = obj.UnitID,
                        Values = device.GetRegisterValues()
                    };
                    for (int index = response.Values.Count; index < obj.Quantity; index++) response.Values.Add(0);
                }
            }
            else
            {
                // Every write is acknowledged with its echo.
                response = device.ProcessWrite(obj);
            }
            Send(response);
        }

        /// <summary>
        /// Carries no values but keeps the transaction, unit ID and read flag so the client can
        /// match it to its request.
        /// </summary>
        internal MODBusResponse InvalidUnitIDResponse(MODBusRequest obj)
        {
            return new MODBusResponse()
            {
                CRCError = false,
                Quantity = 0,
                Start = 0,
                Read = obj.Read,
                TransactionID = obj.TransactionID,
                UnitID = obj.UnitID,
                Values = new System.Collections.Generic.List<ushort>(),
                DownloadStructureSize = 0
            };
        }

    }
}

/*
 * Frames objects as typed XML for the simulator, on top of a length-prefixed ASCII handler. Going
 * out, CreateBody writes the type name's length as four digits, then the type name, then the
 * object's XML. Coming in, ReceiveComplete splits a complete body the same way and deserializes it
 * into ReceivedData.
 */
using System;
using System.Data.Common;
using System.Text;
using TP.Library.Helpers;
using TP.Library.ProtocolHandlers;

namespace Lorrator.Library.Simulator.ProtocolHandlers
{
    public class SimulatorProtocolHandler : ASCIILengthPrefixXMLProtocolHandler
    {
        /// <summary>
        /// Keeps the last decoded object until the next complete message replaces it.
        /// </summary>
        private object receivedData = null;   
        public override object ReceivedData 
        { 
            get
            {
                return receivedData;
            }
        }

        public SimulatorProtocolHandler()
            : base (5)
        {
        }

        protected override byte[] CreateBody(object obj)
        {
            string objType = obj.GetType().ToString();
            // Example: an object whose type name is "A.B" gives "0003A.B" followed by its XML.
            string messageString = string.Format("{0:D4}{1}{2}", objType.Length, objType, XmlHelper.ToString(obj));
            return Encoding.UTF8.GetBytes(messageString);
        }

        /// <summary>
        /// Decoding runs only when the base handler reports a whole message.
        /// </summary>
        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            bool retVal = base.ReceiveComplete(bytesReceived, socket, callback, socketState);
            if (retVal)
            {
                string completeMessage = base.ReceivedData as string;
                int typeLength = int.Parse(completeMessage.Substring(0, 4));
                string typeName = completeMessage.Substring(4, typeLength);
                string message = completeMessage.Substring(4 + typeLength);

                // Type names are written without assembly qualification, so they are
                // resolved only against this assembly and the core library.
                Type type = Type.GetType(typeName);
                receivedData = XmlHelper.FromString(message, type);
            }

            return retVal;
        }
    }
}

/*
 * Turns each raw string message into a DeviceInformation or StatusCollection object.
 * ReceiveComplete first lets the base handler assemble the message. GenerateClass then splits off
 * the leading class name and deserializes the XML that follows.
 */
using Lorrator.StatusLibrary.DataEntities;
using System;
using TP.Library.Helpers;
using TP.Library.ProtocolHandlers;

namespace Lorrator.StatusLibrary.Protocols
{
    public class StatusProtocolHandler : ASCIILengthPlusClassNamePrefixXMLProtocolHandler
    {
        public StatusProtocolHandler() : base(5) { }

        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            //default behaviour
            bool received = base.ReceiveComplete(bytesReceived, socket, callback, socketState);

            //Check if data has been received.  
            if (received && ReceivedData is string)
            {
                //string based protocol - generate class
                try
                {
                    string xmlData = ReceivedData as string;
                    // If parsing throws, the exception is swallowed and ReceivedData stays the raw
                    // string, so consumers may get either a string or a typed object.
                    ReceivedData = GenerateClass(xmlData);
                }
                catch (Exception)
                {

                }
            }

            return received;
        }

        internal object GenerateClass(string xmlText)
        {
            //Find the class name, it preceeds the data with ASCIILengthPlusClassName and <
            int p = xmlText.IndexOf('<');
            // Everything before the first '<' is the class name. For example,
            // "StatusCollection<StatusCollection>..." gives "StatusCollection". With no '<',
            // IndexOf returns -1 and Substring throws.
            string className = xmlText.Substring(0, p);
            object o = null;
            string restOfStr = xmlText.Substring(p);

            switch (className)
            {
                case "DeviceInformation":
                    o = XmlHelper.FromString(restOfStr, typeof(DeviceInformation));
                    break;
                case "StatusCollection":
                    o = XmlHelper.FromString(restOfStr, typeof(StatusCollection));
                    break;
                default:
                    throw new NotSupportedException(className);
            }

            return o;
        }
    }
}

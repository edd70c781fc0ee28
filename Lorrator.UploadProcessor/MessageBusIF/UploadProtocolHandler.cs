/*
 * Decodes frames that name UploadInfo into UploadInfo objects after the base handler has read
 * them, and leaves every other frame as the base handler left it.
 */
namespace Lorrator.UploadProcessor.MessageBusIF
{
    using Lorrator.UploadLibrary;
    using System;
    using TP.Library.Helpers;
    using TP.Library.ProtocolHandlers;

    /// <summary>
    /// The status server's framing (5-digit length, class name, XML) carrying UploadInfo pages; a frame
    /// it cannot decode stays a string.
    /// </summary>
    internal class UploadProtocolHandler : ASCIILengthPlusClassNamePrefixXMLProtocolHandler
    {
        public UploadProtocolHandler() : base(5) { }

        public override bool ReceiveComplete(int bytesReceived, IProtocolHandlerReceive socket, AsyncCallback callback, object socketState)
        {
            bool received = base.ReceiveComplete(bytesReceived, socket, callback, socketState);

            string text = ReceivedData as string;

            // The class name is followed directly by the XML, so a frame such as
            // "UploadInfo<UploadInfo>…" matches and a frame naming another class does not.
            if (received && text != null && text.StartsWith(typeof(UploadInfo).Name + "<"))
            {
                try
                {
                    // Cutting off the class name (10 characters here) leaves text that starts at
                    // the XML's first "<".
                    ReceivedData = XmlHelper.FromString(text.Substring(typeof(UploadInfo).Name.Length), typeof(UploadInfo));
                }
                catch (Exception)
                {
                }
            }

            // The base result is returned unchanged, so decoding never changes whether a frame
            // counts as received.
            return received;
        }
    }
}

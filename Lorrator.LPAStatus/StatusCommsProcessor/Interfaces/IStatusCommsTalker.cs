/*
 * Declares a single operation: connecting to a given IP address and port.
 */
using System.Net;

namespace Lorrator.LPAStatus.StatusCommsProcessor.Interfaces
{
    internal interface IStatusCommsTalker
    {
        void Connect(IPEndPoint endPoint);
    }
}

namespace Lorrator.LiveUpdateProcessor.MessageBusIF
{
    using Lorrator.Library.DataEntities.Messages.Database;

    /// <summary>
    /// Outbound path from the controller to every connected client.
    /// </summary>
    internal interface ICommsTalker
    {
        void Send(DatabaseNewResults results);
    }
}

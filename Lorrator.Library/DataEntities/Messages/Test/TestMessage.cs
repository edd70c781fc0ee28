namespace Lorrator.Library.DataEntities.Messages.Test
{
    /// <summary>
    /// Messaging pass an object of this type to the listeners in response to 
    /// an connect request.
    /// </summary>
    public class TestMessage
    {
        /// <summary>
        /// Plain text carried back to listeners.
        /// </summary>
        public string Message { get; set; }
    }
}

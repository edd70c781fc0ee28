// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

namespace TP.Library.Threading
{
    /// <summary>
    /// Told about items that a <see cref="ThreadQueue{T}"/> discards without handing them out.
    /// </summary>
    public interface ILostQueueItems
    {
        /// <summary>
        /// Called after <paramref name="count"/> items were dropped from the queue, for example by
        /// <see cref="ThreadQueue{T}.Clear"/>.
        /// </summary>
        /// <param name="queueName">The name the queue was created with.</param>
        /// <param name="count">How many items were dropped.</param>
        void ItemsLost(string queueName, int count);
    }
}

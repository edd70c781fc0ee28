/*
 * Async state for serial operations: the owning SerialComms and its shutdown flag.
 */
namespace Lorrator.Library.Serial
{
    public class SerialState<T>
    {
        public T Stream { get; set; }

        public bool ShuttingDown { get; set; }
    }
}

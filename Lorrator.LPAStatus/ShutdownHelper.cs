/*
 * Process-wide flag that the application sets on exit, before its background threads are stopped.
 */
namespace Lorrator.LPAStatus
{
    internal class ShutdownHelper
    {
        public static bool ShuttingDown { get; set; }
    }
}

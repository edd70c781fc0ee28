namespace Lorrator.LPASimulator
{
    internal class ShutdownHelper
    {
        /// <summary>
        /// Set true on exit before the connection and discovery threads are stopped.
        /// </summary>
        public static bool ShuttingDown { get; set; }
    }
}

/*
 * Holds one static flag that the application's exit handler sets while it shuts down.
 */
namespace Lorrator.LPAView
{
    class ShutdownHelper
    {
        public static bool ShuttingDown { get; set; }
    }
}

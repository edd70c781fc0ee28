/*
 * Callbacks through which a simulated device reports reservation, release, progress and counts.
 */
namespace Lorrator.LPASimulator.DataModel
{
    internal interface IConnectionListener
    {
        void Released();
        void Reserved();
        void Percentage(int percentage);
        void Counts(int[] counts);
    }
}

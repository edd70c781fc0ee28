/*
 * One state of a state machine: Initialise supplies shared parameters, and each timer, connect,
 * receive or disconnect event returns the next state.
 */
namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    interface IStateProcessing
    {
        void Initialise(StateParams stateParams);
        IStateProcessing ProcessTimer(int elapsedMilliseconds);
        IStateProcessing Connected(bool success, string reason);
        IStateProcessing Received(object received);
        IStateProcessing Disconnected(string reason);
    }
}

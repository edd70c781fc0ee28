/*
 * Starting state: on entry it issues an immediate connect, and once that succeeds it hands over to
 * a FirstReadState, while a failed connect gets BaseState's one-second retry.
 */
using Lorrator.Library.Interfaces.Devices;
using Lorrator.Library.DataEntities.Messages.MODBus;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    class BootState : BaseState
    {
        #region constructors

        protected override void Configure()
        {
            // Issue connect command
            this.Connect(0);
        }
        #endregion

        #region connected/disconnected

        protected override IStateProcessing HasConnected()
        {
            return new FirstReadState();
        }
 
        #endregion
    }
}

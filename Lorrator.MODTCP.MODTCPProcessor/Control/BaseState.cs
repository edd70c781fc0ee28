using System;
using Lorrator.Library.Interfaces.Devices;
using Lorrator.Library.Hardware;
using static Lorrator.Library.Hardware.HardwareLayout;
using Lorrator.Library.DataEntities.Messages.MODBus;

namespace Lorrator.MODTCP.MODTCPProcessor.Control
{
    /// <summary>
    /// Shared state behaviour: one pending timed action counted down by ProcessTimer, and connect
    /// retries after 1 second on failure or disconnect.
    /// </summary>
    class BaseState : IStateProcessing
    {
        #region protected constants

        protected const UInt16 StartRegister = 0;
        /// <summary>
        /// Register count per read request.
        /// </summary>
        protected const UInt16 ReadCount = 123;
        #endregion

        #region protected fields
        protected UInt16 TransactionID;

        protected Int32 Duration;
        protected TimerAction TimeElapsedAction;
        #endregion

        #region protected properties
        protected StateParams StateParams
        {
            get;
            private set;
        }
        #endregion

        /// <summary>
        /// Call constructor - called to enter a new state.
        /// </summary>
        public void Initialise(StateParams stateParams)
        {
            this.StateParams = stateParams;
            this.Duration = 0;
            this.TimeElapsedAction = null;
            // Duration and action are cleared before Configure so a derived state can arm its own
            // timer on entry.
            this.Configure();
        }

        /// <summary>
        /// Optional initialiser for derived states to override
        /// </summary>
        protected virtual void Configure()
        {
        }

        /// <summary>
        /// Trigger a connect
        /// </summary>
        /// <param name="delay">Delay in milliseconds</param>
        protected void Connect(Int32 delay)
        {
           // Zero or negative delay connects at once; otherwise the connect runs from ProcessTimer
           // once the delay has elapsed.
           if (delay > 0)
           {
               // Trigger after delay has expired
               this.Duration = delay;
               this.TimeElapsedAction = ConnectAfterDelayAction;
           }
           else
           {
                // Issue connect command immediately
                this.StateParams.ControlInterface.Connect();
           }
        }

        /// <summary>
        /// Trigger a reconnect. Just close port for associated state machine to reconnect.
        /// </summary>
        protected void Reconnect()
        {
            this.StateParams.ControlInterface.Disconnect();
        }

        private IStateProcessing ConnectAfterDelayAction()
        {
            // Issue connect command after a specified delay has expired
            this.StateParams.ControlInterface.Connect();
            return null;
        }

        /// <summary>
        /// Optional state transition callback for derived states to override
        /// </summary>
        /// <param name="success">Connected or not</param>
        /// <param name="reason">Reason why not if connected</param>
        /// <returns>Next state - null to remain in current state</returns>
        public virtual IStateProcessing Connected(bool success, string reason)
        {
            IStateProcessing nextState = null;
            if (success)
            {
                // Notify of new connection - this will trigger action by derived state
                nextState = this.HasConnected();
            }
            else
            {
                 // Failed connects retry after 1000 ms while staying in the current state.
                 this.Connect(1000);
            }
            return nextState;
        }

        /// <summary>
        /// Optional connection callback for derived states to override
        /// </summary>
        protected virtual IStateProcessing HasConnected()
        {
            return null;
        }

        /// <summary>
        /// Wrapper to send data with a time out for a quick reconnect
        /// </summary>
        /// <param name="data"></param>
        /// <param name="timeout"></param>
        protected void SendWithReconnect(MODBusRequest data, Int32? timeout = null)
        {
            if (timeout == null)
            {
                // Default timeout comes from the connection's ReadTimeout; a reply must arrive
                // before it elapses or the link is dropped and reconnected.
                this.Duration = this.StateParams.ConnectionInfo.ReadTimeout;
            }
            else
            {
                this.Duration = (Int32)timeout;
            }
            // Only one timed action exists, so this replaces any pending delayed connect.
            this.TimeElapsedAction = TimerReconnectAction;
            // Send register read request to hardware
            this.StateParams.ControlInterface.Send(data);
        }

        private IStateProcessing TimerReconnectAction()
        {
            // By closing or exiting this state, the parent state manager will connect
            this.StateParams.ControlInterface.Disconnect();
            // Rearms the timer for a delayed connect; this works because ProcessTimer clears the
            // action before calling it.
            this.Connect(1000);
            return null;
        }

        /// <summary>
        /// State transition callback for default derived states to override
        /// </summary>
        /// <param name="reason">Reason why not connected</param>
        public virtual IStateProcessing Disconnected(string reason)
        {
            this.HasDisconnected(reason);
            this.Connect(1000);
            return null;
        }

        /// <summary>
        /// Disconnected callback for derived states to override
        /// </summary>
        protected virtual void HasDisconnected(string reason)
        {
        }
        
        /// <summary>
        /// Time handler, runs the pending timed action once its duration has elapsed
        /// </summary>
        /// <param name="elapsedMilliseconds"></param>
        public IStateProcessing ProcessTimer(Int32 elapsedMilliseconds)
        {
            IStateProcessing nextState = null;
            if (this.TimeElapsedAction != null)
            {
                // Reached event trigger time
                this.Duration -= elapsedMilliseconds;
                if (this.Duration <= 0)
                {
                    TimerAction timeElapsedAction = this.TimeElapsedAction;
                    // Cleared before invoking so the action can set a new one without it being
                    // wiped.
                    this.TimeElapsedAction = null;
                    nextState = timeElapsedAction();
                }
            }
            return nextState;
        }
        /// <summary>
        /// Receiver callback for default derived states to override
        /// </summary>
        /// <param name="received"></param>
        public virtual IStateProcessing Received(object received)
        {
            return null;
        }

        public String Device
        {
            get
            {

                return this.StateParams.ControlInterface.Device;
            }
        }

 
        protected delegate IStateProcessing TimerAction();
    }
}

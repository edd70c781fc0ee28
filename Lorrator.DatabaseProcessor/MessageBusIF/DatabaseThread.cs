/*
 * Runs all database work on one MessageThread. The bus enqueues messages from outside, and the
 * thread's queue callback drains them through DatabaseMessageRouter into the DatabaseController
 * singleton. The controller is created and wired to its listeners in the thread's start callback,
 * so Start must run before any message is routed. A 10-second timer calls the controller's
 * ProcessTimer.
 */
namespace Lorrator.DatabaseProcessor.MessageBusIF
{
    using Lorrator.DatabaseProcessor.Control;
    using Lorrator.Library.DataEntities.Messages.Bus;
    using Lorrator.Library.Factories;
    using Lorrator.Library.Interfaces.Bus;
    using Lorrator.MODTCPLibrary.DataEntites.Configuration;
    using Lorrator.MODTCPLibrary.Factories;
    using System;
    using System.Diagnostics;
    using TP.Library.Threading;

    /// <summary>
    /// Owns the database thread, its action queue and the timer; the controller is touched only
    /// from this thread's callbacks.
    /// </summary>
    internal class DatabaseThread
    {
        /// <summary>
        /// Callback IDs given to MessageThread; the handlers here ignore the id they receive.
        /// </summary>
        private const int ThreadQueueID = 0;
        private const int TimerID = 1;

        /// <summary>
        /// How often a database that failed to open is tried again.
        /// </summary>
        private const int TimerIntervalInMilliseconds = 10000;

        private DatabaseConfiguration configuration;
        private DatabaseMessageRouter router;
        private IMessageContextSwitch messageContextSwitch;
        /// <summary>
        /// Created with the object, so Enqueue can be called before Start and the message waits in
        /// the queue.
        /// </summary>
        private ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();
        private MessageThread thread;

        internal DatabaseThread(DatabaseConfiguration configuration)
        {
            this.configuration = configuration;
            this.router = new DatabaseMessageRouter();
        }

        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            this.messageContextSwitch = messageContextSwitch;

            this.thread = new MessageThread("Database");
            this.thread.StartDelegate = ThreadStart;
            this.thread.StopDelegate = ThreadStop;
            // The thread calls ThreadProcessMessage when the queue signals that data is available.
            this.thread.AddEventCallback(this.actionQueue.DataAvailableEvent, ThreadQueueID, new MessageThread.MessageThreadDelegate(this.ThreadProcessMessage), 100);
            this.thread.AddTimer(TimerIntervalInMilliseconds, TimerID, ThreadProcessTimer, 100);
            this.thread.Start();
        }

        internal void Stop()
        {
            // Stop before Start finds no thread and does nothing.
            if (this.thread != null)
            {
                this.thread.Stop();
            }
        }

        public void Enqueue(GenericMessage item)
        {
            this.actionQueue.Enqueue(item);
        }

        private void ThreadProcessTimer(int id)
        {
            DatabaseController.Instance.ProcessTimer();
        }

        /// <summary>
        /// Drains the queue until Dequeue returns null. Each message is caught separately, so a
        /// throwing handler or a payload with no matching overload is traced and the rest of the
        /// batch still runs.
        /// </summary>
        private void ThreadProcessMessage(int id)
        {
            GenericMessage message = this.actionQueue.Dequeue();

            while (message != null)
            {
                try
                {
                    ((dynamic)this.router).Visit((dynamic)message.Payload);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Database error routing message : " + ex.Message);
                }

                message = this.actionQueue.Dequeue();
            }
        }

        private void ThreadStart()
        {
            // CreateInstance runs on the database thread itself, and the listeners are assigned
            // before Initialise so they already exist if Initialise uses them.
            DatabaseController.CreateInstance();

            DatabaseController.Instance.EventListener = EventFactory.Listener(this.messageContextSwitch);
            DatabaseController.Instance.MODTCPListener = MODTCPFactory.Listener(this.messageContextSwitch);
            DatabaseController.Instance.StatusUpdateListener = StatusUpdateFactory.Listener(this.messageContextSwitch);
            DatabaseController.Instance.LiveUpdateListener = LiveUpdateFactory.Listener(this.messageContextSwitch);
            // Opens the database straight away instead of waiting for the first timer tick.
            DatabaseController.Instance.Initialise(this.configuration);
        }

        private void ThreadStop()
        {
            // Runs on the database thread, the same thread as every other controller call.
            DatabaseController.Instance.Stop();
        }
    }
}

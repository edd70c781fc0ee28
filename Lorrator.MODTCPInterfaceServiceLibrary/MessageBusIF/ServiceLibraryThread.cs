/*
 * Runs the service library's work on its own MessageThread, fed through a queue. Enqueue can be
 * called from any bus thread, and the queue's data-available event wakes the worker. The worker's
 * start step creates and initialises the ServiceLibraryController singleton, and its stop step
 * stops it. Each queued message's payload is passed to ServiceLibraryMessageRouter, whose Visit
 * overloads call that controller.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Lorrator.Library.DataEntities.Configuration;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.MODTCPInterfaceServiceLibrary.Controller;
using TP.Library.Threading;

namespace Lorrator.MODTCPInterfaceServiceLibrary.MessageBusIF
{
    class ServiceLibraryThread
    {
        private const int ThreadQueueIdentifier = 0;

        private IMessageContextSwitch messageContextSwitch;

        private ServiceLibraryMessageRouter router;

        private MessageThread thread;

        private readonly ThreadQueue<GenericMessage> actionQueue = new ThreadQueue<GenericMessage>();

        private ServiceConfiguration serviceConfiguration;

        internal ServiceLibraryThread(ServiceConfiguration serviceConfiguration)
        {
            this.serviceConfiguration = serviceConfiguration;
            this.router = new ServiceLibraryMessageRouter();
        }

        internal void Start(IMessageContextSwitch messageContextSwitch)
        {
            this.messageContextSwitch = messageContextSwitch;

            this.thread = new MessageThread("MOD TCP service");

            this.thread.StartDelegate = ThreadStart;
            this.thread.StopDelegate = ThreadStop;
            // Each signal of the queue's event runs ThreadProcessMessage with identifier 0 on the
            // worker thread.
            this.thread.AddEventCallback(this.actionQueue.DataAvailableEvent, ThreadQueueIdentifier, this.ThreadProcessMessage, 100);

            this.thread.Start();
        }

        internal void Stop()
        {
            this.thread.Stop();
        }

        private void ThreadStart()
        {
            // Create controller first
            ServiceLibraryController.CreateInstance();
            ServiceLibraryController.Instance.Initialise(serviceConfiguration);
        }

        private void ThreadStop()
        {
            ServiceLibraryController.Instance.Stop();
        }

        /// <summary>
        /// Drains the queue until Dequeue returns null, so one signal handles a whole burst of
        /// messages. Each message has its own try, so a payload that throws is traced and the
        /// remaining messages are still routed.
        /// </summary>
        private void ThreadProcessMessage(int id)
        {
            var message = this.actionQueue.Dequeue();
            while (message != null)
            {
                try
                {
                    router.Visit((dynamic)message.Payload);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("ServiceLibraryThread error routing message : " + e.Message);
                }

                message = this.actionQueue.Dequeue();
            }
        }


        internal void Enqueue(GenericMessage item)
        {
            this.actionQueue.Enqueue(item);
        }
    }
}

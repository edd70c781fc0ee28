using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lorrator.Library.DataEntities.Messages.Bus;
using Lorrator.Library.Interfaces.Bus;

namespace Lorrator.Tests
{
    /// <summary>
    /// A bus package that keeps every payload routed to it, for tests to wait on.
    /// </summary>
    internal class RecordingPackage : IMessagePackage
    {
        private readonly List<object> payloads = new List<object>();

        public int StopPriority => 0;

        public void ProcessMessage(GenericMessage message)
        {
            lock (payloads)
            {
                payloads.Add(message.Payload);
                Monitor.PulseAll(payloads);
            }
        }

        public void Start(IMessageContextSwitch messageContextSwitch) { }

        public void Stop() { }

        /// <summary>
        /// The payloads of type T received so far.
        /// </summary>
        public List<T> All<T>()
        {
            lock (payloads)
            {
                return payloads.OfType<T>().ToList();
            }
        }

        /// <summary>
        /// Waits until a payload of type T that matches arrives; null when none does in time.
        /// </summary>
        public T WaitFor<T>(Func<T, bool> match = null, int timeoutMs = 15000) where T : class
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (payloads)
            {
                while (true)
                {
                    T found = payloads.OfType<T>().FirstOrDefault(p => match == null || match(p));
                    TimeSpan left = end - DateTime.UtcNow;
                    if (found != null || left <= TimeSpan.Zero)
                    {
                        return found;
                    }
                    Monitor.Wait(payloads, left);
                }
            }
        }
    }

    internal static class Wait
    {
        /// <summary>
        /// Polls the condition until it holds or the time is up; returns its last value.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutMs = 15000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}

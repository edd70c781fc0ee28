// Replaces the maker's TP.Library, which is not available; written from its callers in this
// repository only.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace TP.Library.Threading
{
    /// <summary>
    /// One named background worker thread that runs every registered callback. It calls
    /// <see cref="StartDelegate"/> first, then waits for registered handles and periodic timers
    /// and calls their callbacks one at a time, and calls <see cref="StopDelegate"/> last.
    /// Callbacks and timers must be registered before <see cref="Start"/>.
    /// </summary>
    public class MessageThread
    {
        /// <summary>
        /// How long <see cref="Stop"/> waits for the worker to finish, in milliseconds.
        /// </summary>
        private const int StopJoinTimeout = 10000;

        private readonly string name;
        private readonly object sync = new object();
        private readonly List<EventEntry> events = new List<EventEntry>();
        private readonly List<TimerEntry> timers = new List<TimerEntry>();
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private System.Threading.Thread worker;
        private volatile bool stopRequested;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageThread"/> class.
        /// </summary>
        /// <param name="name">The name given to the worker thread.</param>
        public MessageThread(string name)
        {
            this.name = name ?? string.Empty;
        }

        /// <summary>
        /// A callback for a signalled handle or a timer tick.
        /// </summary>
        /// <param name="id">The id given at registration, passed back unchanged.</param>
        public delegate void MessageThreadDelegate(int id);

        /// <summary>
        /// A callback run once when the thread starts or stops.
        /// </summary>
        public delegate void StartStopDelegate();

        /// <summary>
        /// Gets or sets the callback run on the worker thread before anything else.
        /// </summary>
        public StartStopDelegate StartDelegate { get; set; }

        /// <summary>
        /// Gets or sets the callback run on the worker thread after the loop has ended.
        /// </summary>
        public StartStopDelegate StopDelegate { get; set; }

        /// <summary>
        /// Registers a callback that runs on the worker thread each time the handle is signalled.
        /// Callbacks are told apart by registration; ids may repeat and are only passed back.
        /// </summary>
        /// <param name="handle">The handle to wait for, e.g. a queue's DataAvailableEvent.</param>
        /// <param name="id">The id passed back to the callback.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="timeoutPeriod">Accepted for compatibility and not used.</param>
        public void AddEventCallback(WaitHandle handle, int id, MessageThreadDelegate callback, int timeoutPeriod = 100)
        {
            if (handle == null)
            {
                throw new ArgumentNullException("handle");
            }

            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            lock (this.sync)
            {
                this.CheckNotRunning();
                this.events.Add(new EventEntry { Handle = handle, Id = id, Callback = callback });
            }
        }

        /// <summary>
        /// Registers a periodic timer whose callback runs on the worker thread. The first tick
        /// comes one period after the thread starts.
        /// </summary>
        /// <param name="periodMilliseconds">The period in milliseconds.</param>
        /// <param name="id">The id passed back to the callback.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="timeoutPeriod">Accepted for compatibility and not used.</param>
        public void AddTimer(int periodMilliseconds, int id, MessageThreadDelegate callback, int timeoutPeriod = 100)
        {
            if (periodMilliseconds <= 0)
            {
                throw new ArgumentOutOfRangeException("periodMilliseconds");
            }

            if (callback == null)
            {
                throw new ArgumentNullException("callback");
            }

            lock (this.sync)
            {
                this.CheckNotRunning();
                this.timers.Add(new TimerEntry { Period = periodMilliseconds, Id = id, Callback = callback });
            }
        }

        /// <summary>
        /// Starts the worker thread.
        /// </summary>
        public void Start()
        {
            lock (this.sync)
            {
                this.CheckNotRunning();
                this.stopRequested = false;
                this.stopEvent.Reset();
                this.worker = new System.Threading.Thread(this.Run) { Name = this.name, IsBackground = true };
                this.worker.Start();
            }
        }

        /// <summary>
        /// Asks the worker thread to finish. The callback that is running completes, then
        /// <see cref="StopDelegate"/> runs on the worker. Called from another thread this waits
        /// (with a time limit) until the worker has finished; called from the worker itself it
        /// only sets the request and returns.
        /// </summary>
        public void Stop()
        {
            System.Threading.Thread running;

            lock (this.sync)
            {
                this.stopRequested = true;
                running = this.worker;
            }

            this.stopEvent.Set();

            if (running == null || running == System.Threading.Thread.CurrentThread)
            {
                return;
            }

            if (!running.Join(StopJoinTimeout))
            {
                Trace.WriteLine(string.Format("MessageThread '{0}' did not stop within {1} ms", this.name, StopJoinTimeout));
            }
        }

        private void CheckNotRunning()
        {
            if (this.worker != null && this.worker.IsAlive)
            {
                throw new InvalidOperationException("MessageThread '" + this.name + "' is already running");
            }
        }

        private void Run()
        {
            this.Invoke(this.StartDelegate, "start");

            WaitHandle[] handles;
            EventEntry[] eventEntries;
            TimerEntry[] timerEntries;

            lock (this.sync)
            {
                eventEntries = this.events.ToArray();
                timerEntries = this.timers.ToArray();
            }

            handles = new WaitHandle[eventEntries.Length + 1];
            handles[0] = this.stopEvent;
            for (int i = 0; i < eventEntries.Length; i++)
            {
                handles[i + 1] = eventEntries[i].Handle;
            }

            Stopwatch clock = Stopwatch.StartNew();
            foreach (TimerEntry timer in timerEntries)
            {
                timer.Due = timer.Period;
            }

            while (!this.stopRequested)
            {
                int signalled;

                try
                {
                    signalled = WaitHandle.WaitAny(handles, TimeUntilNextTimer(timerEntries, clock.ElapsedMilliseconds));
                }
                catch (Exception error)
                {
                    Trace.WriteLine(string.Format("MessageThread '{0}' wait failed, stopping : {1}", this.name, error.Message));
                    break;
                }

                if (signalled > 0 && signalled < handles.Length)
                {
                    this.Dispatch(eventEntries[signalled - 1]);

                    // WaitAny reports the lowest signalled handle only, so the later ones get
                    // their turn here and a busy handle cannot starve them.
                    for (int i = signalled + 1; i < handles.Length && !this.stopRequested; i++)
                    {
                        if (handles[i].WaitOne(0))
                        {
                            this.Dispatch(eventEntries[i - 1]);
                        }
                    }
                }

                long now = clock.ElapsedMilliseconds;
                foreach (TimerEntry timer in timerEntries)
                {
                    if (this.stopRequested)
                    {
                        break;
                    }

                    if (now >= timer.Due)
                    {
                        timer.Due += timer.Period;
                        if (timer.Due <= now)
                        {
                            // Fell behind (a long callback): skip the missed ticks.
                            timer.Due = now + timer.Period;
                        }

                        this.Invoke(timer.Callback, timer.Id, "timer");
                    }
                }
            }

            this.Invoke(this.StopDelegate, "stop");
        }

        private static int TimeUntilNextTimer(TimerEntry[] timerEntries, long now)
        {
            if (timerEntries.Length == 0)
            {
                return Timeout.Infinite;
            }

            long next = long.MaxValue;
            foreach (TimerEntry timer in timerEntries)
            {
                next = Math.Min(next, timer.Due);
            }

            long wait = next - now;
            if (wait < 0)
            {
                wait = 0;
            }

            return (int)Math.Min(wait, int.MaxValue);
        }

        private void Dispatch(EventEntry entry)
        {
            this.Invoke(entry.Callback, entry.Id, "event");
        }

        private void Invoke(MessageThreadDelegate callback, int id, string kind)
        {
            try
            {
                callback(id);
            }
            catch (Exception error)
            {
                Trace.WriteLine(string.Format("MessageThread '{0}' {1} callback {2} failed : {3}", this.name, kind, id, error));
            }
        }

        private void Invoke(StartStopDelegate callback, string kind)
        {
            if (callback == null)
            {
                return;
            }

            try
            {
                callback();
            }
            catch (Exception error)
            {
                Trace.WriteLine(string.Format("MessageThread '{0}' {1} callback failed : {2}", this.name, kind, error));
            }
        }

        /// <summary>
        /// A handle registered with <see cref="AddEventCallback"/>.
        /// </summary>
        private sealed class EventEntry
        {
            public WaitHandle Handle { get; set; }

            public int Id { get; set; }

            public MessageThreadDelegate Callback { get; set; }
        }

        /// <summary>
        /// A timer registered with <see cref="AddTimer"/>; Due is on the worker's clock.
        /// </summary>
        private sealed class TimerEntry
        {
            public int Period { get; set; }

            public int Id { get; set; }

            public MessageThreadDelegate Callback { get; set; }

            public long Due { get; set; }
        }
    }
}

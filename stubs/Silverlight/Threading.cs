// Stand-in of Silverlight's System.Windows.Threading: one UI thread with a queue and a clock.
// The clock is virtual: the host runs it in real time, tests advance it without sleeping.
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal static readonly Dispatcher Instance = new Dispatcher();
        static readonly object gate = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly List<(TimeSpan due, long seq, Action act)> timers = new List<(TimeSpan, long, Action)>();
        static long seq;
        static int pending;

        /// <summary>Stand-in: the UI clock.</summary>
        public static TimeSpan Now { get; private set; }

        public void BeginInvoke(Action a) { Post(a); }

        internal static void Post(Action a)
        {
            lock (gate) { queue.Enqueue(a); Monitor.PulseAll(gate); }
        }

        internal static void BeginOperation() { Interlocked.Increment(ref pending); }

        /// <summary>Changes with every Reset, so a reply to an earlier run is dropped.</summary>
        internal static int Epoch;

        internal static void EndOperation(int epoch, Action a)
        {
            lock (gate)
            {
                if (epoch == Epoch) { queue.Enqueue(a); Interlocked.Decrement(ref pending); }
                Monitor.PulseAll(gate);
            }
        }

        internal static void Schedule(TimeSpan due, Action a)
        {
            timers.Add((due, seq++, a));
        }

        /// <summary>Runs one callback: an exception that escapes it goes to Application.UnhandledException.</summary>
        internal static void Invoke(Action a)
        {
            try { a(); }
            catch (Exception ex) { Application.ReportUnhandled(ex); }
        }

        /// <summary>Stand-in: runs the queued callbacks and every timer due by Now. Returns whether anything ran.</summary>
        public static bool RunPending()
        {
            bool ran = false;
            while (true)
            {
                Action a = null;
                lock (gate) { if (queue.Count > 0) a = queue.Dequeue(); }
                if (a == null)
                {
                    int i = NextTimer();
                    if (i < 0 || timers[i].due > Now) break;
                    a = timers[i].act;
                    timers.RemoveAt(i);
                }
                ran = true;
                Invoke(a);
            }
            return ran;
        }

        static int NextTimer()
        {
            int best = -1;
            for (int i = 0; i < timers.Count; i++)
                if (best < 0 || timers[i].due < timers[best].due || (timers[i].due == timers[best].due && timers[i].seq < timers[best].seq))
                    best = i;
            return best;
        }

        /// <summary>Stand-in (tests): moves the clock forward by span, running everything that falls due on the way
        /// and waiting (in real time, up to 10 s) for replies of requests that are on their way.</summary>
        public static void Advance(TimeSpan span)
        {
            TimeSpan end = Now + span;
            while (true)
            {
                RunPending();
                WaitForOperations();
                if (RunPending()) continue;
                int i = NextTimer();
                if (i < 0 || timers[i].due > end) break;
                Now = timers[i].due;
            }
            Now = end;
            RunPending();
        }

        static void WaitForOperations()
        {
            DateTime limit = DateTime.UtcNow.AddSeconds(10);
            lock (gate)
            {
                while (pending > 0 && queue.Count == 0 && DateTime.UtcNow < limit)
                    Monitor.Wait(gate, 50);
            }
        }

        /// <summary>Stand-in (host): runs the UI thread in real time until stop() says so.</summary>
        public static void RunRealTime(Func<bool> stop)
        {
            var watch = Diagnostics.Stopwatch.StartNew();
            TimeSpan offset = Now;
            while (!stop())
            {
                Now = offset + watch.Elapsed;
                RunPending();
                int i = NextTimer();
                TimeSpan wait = i < 0 ? TimeSpan.FromMilliseconds(50) : timers[i].due - (offset + watch.Elapsed);
                if (wait > TimeSpan.Zero)
                    lock (gate) { if (queue.Count == 0) Monitor.Wait(gate, wait > TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : wait); }
            }
        }

        /// <summary>Stand-in (tests): forgets every queued callback and timer and sets the clock back to zero.</summary>
        public static void Reset()
        {
            lock (gate) { queue.Clear(); Epoch++; pending = 0; }
            timers.Clear();
            Now = TimeSpan.Zero;
        }
    }

    public class DispatcherTimer
    {
        long generation;
        TimeSpan interval;
        public event EventHandler Tick;
        public bool IsEnabled { get; private set; }

        public TimeSpan Interval
        {
            get { return interval; }
            set { interval = value; if (IsEnabled) Start(); }
        }

        public void Start()
        {
            IsEnabled = true;
            long g = ++generation;
            Dispatcher.Schedule(Dispatcher.Now + interval, () => Fire(g));
        }

        public void Stop()
        {
            IsEnabled = false;
            generation++;
        }

        void Fire(long g)
        {
            if (g != generation || !IsEnabled) return;
            Dispatcher.Schedule(Dispatcher.Now + (interval > TimeSpan.Zero ? interval : TimeSpan.FromMilliseconds(1)), () => Fire(g));
            if (Tick != null) Tick(this, EventArgs.Empty);
        }
    }
}

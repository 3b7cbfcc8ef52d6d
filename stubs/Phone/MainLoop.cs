// The stand-in phone's main thread: one thread with its own loop and a SynchronizationContext on
// it, so that awaits in the app come back to it. An exception that escapes a callback is printed
// with its stack and the loop goes on.
using System.Collections.Concurrent;

namespace FormatConvert.Phone
{
    public class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback Callback, object State)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread thread;
        long lastActivity = Environment.TickCount64;
        int running;
        int timersDueSoon;

        public MainLoop()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        /// <summary>Runs after every callback; the phone checks there what is shown.</summary>
        public Action AfterEach { get; set; }

        public bool IsMainThread => Thread.CurrentThread == thread;

        /// <summary>The exceptions that escaped a callback on the main thread.</summary>
        public ConcurrentQueue<Exception> Unhandled { get; } = new ConcurrentQueue<Exception>();

        /// <summary>True when nothing has run for the given time and nothing waits to run.</summary>
        public bool IsIdleFor(TimeSpan time) =>
            queue.Count == 0 && Volatile.Read(ref running) == 0 && Volatile.Read(ref timersDueSoon) == 0
            && Environment.TickCount64 - Interlocked.Read(ref lastActivity) >= time.TotalMilliseconds;

        /// <summary>A timer that fires within a second or two counts as work to come, until its first run.</summary>
        public void TimerDueSoon(bool added) => Interlocked.Add(ref timersDueSoon, added ? 1 : -1);

        public override void Post(SendOrPostCallback d, object state) => queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsMainThread)
                d(state);
            else
                Invoke(() => d(state)).Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs an action on the main thread and completes when it has run.</summary>
        public Task Invoke(Action action) => Invoke(() => { action(); return Task.CompletedTask; });

        /// <summary>Runs an asynchronous function on the main thread; completes with it.</summary>
        public Task<T> Invoke<T>(Func<Task<T>> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async _ =>
            {
                try
                {
                    done.SetResult(await func());
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            }, null);
            return done.Task;
        }

        public Task Invoke(Func<Task> func) => Invoke(async () => { await func(); return true; });

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                Interlocked.Exchange(ref running, 1);
                try
                {
                    callback(state);
                    AfterEach?.Invoke();
                }
                catch (Exception e)
                {
                    Unhandled.Enqueue(e);
                    Console.WriteLine("[unhandled on the main thread] " + e);
                }
                finally
                {
                    Interlocked.Exchange(ref lastActivity, Environment.TickCount64);
                    Interlocked.Exchange(ref running, 0);
                }
            }
        }
    }
}

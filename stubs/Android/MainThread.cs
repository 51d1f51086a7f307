// Stands in for the Android main (UI) looper under Xamarin.Forms.Platform.Android: one thread with a work queue and timers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms.Platform.Android
{
    public static class MainThread
    {
        private class Due
        {
            public DateTime At;
            public TimeSpan Interval;
            public Func<bool> Callback;
        }

        private static readonly object Gate = new object();
        private static readonly Queue<Action> Work = new Queue<Action>();
        private static readonly List<Due> Timers = new List<Due>();
        private static readonly Thread Looper;
        private static bool _running;
        private static DateTime _lastActive = DateTime.UtcNow;

        static MainThread()
        {
            // This is a background thread started on first use, not the process's first thread, so
            // the thread running Main is not the main thread, and the process can end while work
            // is still queued.
            Looper = new Thread(Loop) { IsBackground = true, Name = "main" };
            Looper.Start();
        }

        public static bool IsMainThread => Thread.CurrentThread == Looper;

        public static void Post(Action action)
        {
            lock (Gate)
            {
                Work.Enqueue(action);
                Monitor.PulseAll(Gate);
            }
        }

        /// <summary>Runs the function on the main thread; the task ends when its task ends.</summary>
        public static Task RunAsync(Func<Task> func)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(async () =>
            {
                try
                {
                    await func();
                    tcs.SetResult(true);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task;
        }

        /// <summary>Runs the function on the main thread and waits for its result.</summary>
        public static T Invoke<T>(Func<T> func)
        {
            if (IsMainThread)
                return func();
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            });
            return tcs.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// True once nothing ran on the main thread (no queued work, no timer) for ~300 ms; false when max passed first.
        /// Not to be called from the main thread.
        /// </summary>
        public static bool WaitIdle(TimeSpan max)
        {
            var end = DateTime.UtcNow + max;
            lock (Gate)
            {
                while (true)
                {
                    var now = DateTime.UtcNow;
                    if (Work.Count == 0 && !_running && now - _lastActive >= TimeSpan.FromMilliseconds(300) && !Timers.Any(t => t.At <= now))
                        return true;
                    if (now >= end)
                        return false;
                    Monitor.Wait(Gate, 50);
                }
            }
        }

        internal static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            lock (Gate)
            {
                Timers.Add(new Due { At = DateTime.UtcNow + interval, Interval = interval, Callback = callback });
                Monitor.PulseAll(Gate);
            }
        }

        private static void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext());
            while (true)
            {
                Action action;
                lock (Gate)
                {
                    while (true)
                    {
                        if (Work.Count > 0)
                        {
                            action = Work.Dequeue();
                            break;
                        }
                        var now = DateTime.UtcNow;
                        var next = Timers.OrderBy(t => t.At).FirstOrDefault();
                        if (next != null && next.At <= now)
                        {
                            Timers.Remove(next);
                            action = () =>
                            {
                                if (next.Callback())
                                    StartTimer(next.Interval, next.Callback);
                            };
                            break;
                        }
                        Monitor.Wait(Gate, next == null ? Timeout.Infinite : (int)Math.Ceiling((next.At - now).TotalMilliseconds));
                    }
                    _running = true;
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // The exception is printed and the loop goes on, whereas on Android an
                    // unhandled exception on the main looper ends the app.
                    Console.Error.WriteLine($"[phone] unhandled exception on the main thread: {e}");
                }
                lock (Gate)
                {
                    _running = false;
                    _lastActive = DateTime.UtcNow;
                    Monitor.PulseAll(Gate);
                }
            }
        }

        private class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainThread.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Invoke(() =>
            {
                d(state);
                return true;
            });

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}

// Stand-in for the host's task helpers and UI thread (one dedicated thread with a queue) and its non-reentrant timer.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valdano.DradaRio.Common.Infrastructure.Threading.Tasks
{
    public static class TcTaskExtensions
    {
        private static readonly BlockingCollection<Action> mUiQueue = new BlockingCollection<Action>();
        private static readonly Lazy<Thread> mUiThread = new Lazy<Thread>(StartUiThread);

        public static bool IsOnUiThread => mUiThread.IsValueCreated && Thread.CurrentThread == mUiThread.Value;

        private static Thread StartUiThread()
        {
            var thread = new Thread(() =>
            {
                foreach (Action action in mUiQueue.GetConsumingEnumerable())
                {
                    action();
                }
            })
            { IsBackground = true, Name = "UI thread" };
            thread.Start();
            return thread;
        }

        public static Task GetPreCompletedTask()
        {
            var tcs = new TaskCompletionSource<object>();
            tcs.SetResult(null);
            return tcs.Task;
        }

        public static Task RunOnUiThread(Action action)
        {
            return RunOnUiThread<object>(() =>
            {
                action();
                return null;
            });
        }

        public static Task<T> RunOnUiThread<T>(Func<T> function)
        {
            var tcs = new TaskCompletionSource<T>();
            Action work = () =>
            {
                try
                {
                    tcs.SetResult(function());
                }
                catch (OperationCanceledException)
                {
                    tcs.SetCanceled();
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            };
            if (IsOnUiThread)
            {
                work();
            }
            else
            {
                Thread unused = mUiThread.Value;
                mUiQueue.Add(work);
            }
            return tcs.Task;
        }

        public static Task Run(Action action)
        {
            return Task.Run(action);
        }

        public static Task WhenAll(this IEnumerable<Task> tasks)
        {
            // Waits for every task to end, whether it ran to completion, faulted or was canceled.
            return Task.WhenAll(tasks.Select(task => task.ContinueWith(t => { }, TaskScheduler.Default)).ToList());
        }

        public static Task WithTimeout(this Task task, int milliseconds)
        {
            if (task.IsCompleted)
            {
                return task;
            }
            var tcs = new TaskCompletionSource<object>();
            Task.WhenAny(task, Task.Delay(milliseconds)).ContinueWith(t =>
            {
                if (t.Result == task)
                {
                    Propagate(task, tcs);
                }
                else
                {
                    tcs.TrySetException(new TimeoutException("The task did not complete within " + milliseconds + " ms."));
                }
            }, TaskScheduler.Default);
            return tcs.Task;
        }

        public static Task Then(this Task task, Action action, TaskScheduler continueOnTaskScheduler = null)
        {
            return task.Then(() =>
            {
                action();
                return GetPreCompletedTask();
            }, continueOnTaskScheduler);
        }

        public static Task Then(this Task task, Func<Task> function, TaskScheduler continueOnTaskScheduler = null)
        {
            var tcs = new TaskCompletionSource<object>();
            task.ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    Propagate(t, tcs);
                    return;
                }
                Task next;
                try
                {
                    next = function() ?? GetPreCompletedTask();
                }
                catch (Exception e)
                {
                    next = FromException(e);
                }
                next.ContinueWith(n => Propagate(n, tcs), TaskScheduler.Default);
            }, CancellationToken.None, TaskContinuationOptions.None, continueOnTaskScheduler ?? TaskScheduler.Default);
            return tcs.Task;
        }

        public static Task Catch(this Task task, Action<Exception> handler)
        {
            var tcs = new TaskCompletionSource<object>();
            task.ContinueWith(t =>
            {
                try
                {
                    if (t.IsFaulted)
                    {
                        handler(t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception);
                    }
                    else if (t.IsCanceled)
                    {
                        // A cancellation reaches the handler, and the chain stays canceled.
                        handler(new TaskCanceledException(t));
                        tcs.TrySetCanceled();
                        return;
                    }
                    tcs.TrySetResult(null);
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                }
            }, TaskScheduler.Default);
            return tcs.Task;
        }

        public static Task Finally(this Task task, Action action)
        {
            var tcs = new TaskCompletionSource<object>();
            task.ContinueWith(t =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                    return;
                }
                Propagate(t, tcs);
            }, TaskScheduler.Default);
            return tcs.Task;
        }

        private static Task FromException(Exception exception)
        {
            var tcs = new TaskCompletionSource<object>();
            if (exception is OperationCanceledException)
            {
                tcs.SetCanceled();
            }
            else
            {
                tcs.SetException(exception);
            }
            return tcs.Task;
        }

        private static void Propagate(Task task, TaskCompletionSource<object> tcs)
        {
            if (task.IsFaulted)
            {
                tcs.TrySetException(task.Exception.InnerExceptions);
            }
            else if (task.IsCanceled)
            {
                tcs.TrySetCanceled();
            }
            else
            {
                tcs.TrySetResult(null);
            }
        }
    }
}

namespace Valdano.DradaRio.SystemFW
{
    // Calls the callback every interval; the next interval starts only after the callback returned.
    public class TcNonReentrantTimer : IDisposable
    {
        private readonly Action mCallback;
        private readonly TimeSpan mInterval;
        private readonly object mLock = new object();
        private Timer mTimer;

        public TcNonReentrantTimer(Action callback, double intervalMilliseconds)
        {
            mCallback = callback;
            mInterval = TimeSpan.FromMilliseconds(intervalMilliseconds);
            mTimer = new Timer(OnTick, null, mInterval, Timeout.InfiniteTimeSpan);
        }

        private void OnTick(object state)
        {
            lock (mLock)
            {
                if (mTimer == null)
                {
                    return;
                }
                try
                {
                    mCallback();
                }
                finally
                {
                    try
                    {
                        mTimer?.Change(mInterval, Timeout.InfiniteTimeSpan);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        public void Dispose()
        {
            Timer timer = mTimer;
            mTimer = null;
            timer?.Dispose();
        }
    }
}

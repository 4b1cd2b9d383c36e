// Stand-in for the host's task framework: tokens, task ids, one worker thread that runs queued tasks, and the bulletin.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.TaskFramework;

namespace Valdano.DradaRio.CoreComponents.Interface.TaskFramework
{
    public class TcTaskTypeIdentification
    {
        public TcTaskTypeIdentification(string taskTypeId)
        {
            TaskTypeID = taskTypeId;
        }

        public string TaskTypeID { get; }

        public override string ToString()
        {
            return TaskTypeID;
        }
    }

    public class TcTaskParam
    {
    }

    public class TcTaskToken
    {
        public TcTaskToken(bool cancellable)
        {
            CancellationTokenSource = new CancellationTokenSource();
        }

        public CancellationTokenSource CancellationTokenSource { get; }
    }

    public class TcTaskStatus
    {
        public bool IsCompleted { get; set; }

        public bool IsError { get; set; }

        public bool IsException { get; set; }

        public string Message { get; set; }
    }

    public interface TiTaskBulletin
    {
        event EventHandler OnWholeApplicationIdle;

        TcTaskStatus GetTaskStatusUsingActivityTrace(TcTaskToken token);

        void RegisterCallbackOnCompletion(TcTaskToken token, Action callback);

        bool IsApplicationIdle();
    }
}

namespace Valdano.DradaRio.TaskFramework
{
    public class TcQueuedTask
    {
        public TcTaskTypeIdentification TaskId { get; set; }

        public TcTaskToken TaskStatusToken { get; set; }
    }

    public interface TiTaskFactory
    {
        TcQueuedTask CreateAndQueueTask(TcTaskTypeIdentification taskId, TcTaskParam taskParam, TcTaskToken token = null);
    }

    public class TcBooleanTaskParam : TcTaskParam
    {
        public bool TaskParameter { get; set; }
    }
}

namespace Valdano.DradaRio.CoreComponents.TaskFramework
{
    public class TcCompositeTaskToken
    {
        private readonly List<TcTaskToken> mChildren = new List<TcTaskToken>();

        public void AddChild(TcTaskToken token)
        {
            mChildren.Add(token);
        }

        // Cancelled when any child is cancelled.
        public CancellationTokenSource CancellationTokenSource
        {
            get
            {
                var source = new CancellationTokenSource();
                if (mChildren.Any(c => c != null && c.CancellationTokenSource.IsCancellationRequested))
                {
                    source.Cancel();
                }

                return source;
            }
        }
    }

    // The task factory of one data session: queues on the bulletin's single worker, the session applies the task.
    public class TcTaskFactory : TiTaskFactory
    {
        private readonly TcTaskBulletin mBulletin;
        private readonly Action<TcTaskTypeIdentification, TcTaskParam> mRunner;

        public TcTaskFactory(TcTaskBulletin bulletin, Action<TcTaskTypeIdentification, TcTaskParam> runner)
        {
            mBulletin = bulletin;
            mRunner = runner;
        }

        public TcQueuedTask CreateAndQueueTask(TcTaskTypeIdentification taskId, TcTaskParam taskParam, TcTaskToken token = null)
        {
            var queued = new TcQueuedTask { TaskId = taskId, TaskStatusToken = token ?? new TcTaskToken(true) };
            mBulletin.Queue(queued, () => mRunner(taskId, taskParam));
            return queued;
        }
    }

    public class TcTaskBulletin : TiTaskBulletin
    {
        private readonly object mLock = new object();
        private readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();
        private readonly Dictionary<TcTaskToken, TcTaskStatus> mStatus = new Dictionary<TcTaskToken, TcTaskStatus>();
        private readonly Dictionary<TcTaskToken, List<Action>> mCallbacks = new Dictionary<TcTaskToken, List<Action>>();
        private int mPending;

        public TcTaskBulletin()
        {
            var worker = new Thread(() =>
            {
                foreach (var work in mQueue.GetConsumingEnumerable())
                {
                    work();
                }
            }) { IsBackground = true, Name = "TaskFramework worker" };
            worker.Start();
        }

        public event EventHandler OnWholeApplicationIdle;

        internal void Queue(TcQueuedTask task, Action run)
        {
            lock (mLock)
            {
                mPending++;
                mStatus[task.TaskStatusToken] = new TcTaskStatus();
            }

            mQueue.Add(() => Execute(task, run));
        }

        private void Execute(TcQueuedTask task, Action run)
        {
            var status = new TcTaskStatus();
            try
            {
                run();
            }
            catch (InvalidOperationException e)
            {
                status.IsError = true;
                status.Message = e.Message;
            }
            catch (Exception e)
            {
                status.IsException = true;
                status.Message = e.Message;
            }

            Console.WriteLine(status.IsError || status.IsException ? $"TASK {task.TaskId} failed: {status.Message}" : $"TASK {task.TaskId} ok");

            status.IsCompleted = true;
            List<Action> callbacks;
            lock (mLock)
            {
                mStatus[task.TaskStatusToken] = status;
                mCallbacks.TryGetValue(task.TaskStatusToken, out callbacks);
                mCallbacks.Remove(task.TaskStatusToken);
            }

            foreach (var callback in callbacks ?? new List<Action>())
            {
                Guard(callback);
            }

            bool idle;
            lock (mLock)
            {
                mPending--;
                idle = mPending == 0;
            }

            if (idle)
            {
                Guard(() => OnWholeApplicationIdle?.Invoke(this, EventArgs.Empty));
            }
        }

        // A failing callback must not stop the worker.
        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Task callback failed: {e.Message}");
            }
        }

        public TcTaskStatus GetTaskStatusUsingActivityTrace(TcTaskToken token)
        {
            lock (mLock)
            {
                TcTaskStatus status;
                return token != null && mStatus.TryGetValue(token, out status) ? status : new TcTaskStatus();
            }
        }

        public void RegisterCallbackOnCompletion(TcTaskToken token, Action callback)
        {
            lock (mLock)
            {
                TcTaskStatus status;
                if (!mStatus.TryGetValue(token, out status) || !status.IsCompleted)
                {
                    List<Action> list;
                    if (!mCallbacks.TryGetValue(token, out list))
                    {
                        mCallbacks[token] = list = new List<Action>();
                    }

                    list.Add(callback);
                    return;
                }
            }

            callback();
        }

        public bool IsApplicationIdle()
        {
            lock (mLock)
            {
                return mPending == 0;
            }
        }
    }
}

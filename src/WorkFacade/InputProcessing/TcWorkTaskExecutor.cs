/*
 * Runs a list of work tasks one after another through the task factory and reports the whole run
 * as a single Task. ExecuteTasks creates the completion source, then each step queues the first
 * remaining task and registers a completion callback that checks that task's status and starts the
 * next step, so tasks never overlap. The run ends with an exception on the first failed task, as
 * canceled when cancellation is seen before queuing, or with a null result once the list is empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valdano.DradaRio.CoreComponents.Interface.TaskFramework;
using Valdano.DradaRio.SystemFW.Interface;
using Valdano.DradaRio.TaskFramework;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.InputProcessing
{
    internal class TcWorkTaskExecutor
    {
        private readonly TiTaskFactory mTaskFactory;
        private readonly TiTaskBulletin mTaskBulletin;

        private TaskCompletionSource<object> mRunningTask;

        public TcWorkTaskExecutor(
            TiTaskFactory taskFactory,
            TiTaskBulletin taskBulletin)
        {
            mTaskFactory = taskFactory;
            mTaskBulletin = taskBulletin;
        }

        internal Task ExecuteTasks(
            ICollection<TsWorkTask> workTasks,
            CancellationToken cancellationToken)
        {
            mRunningTask = new TaskCompletionSource<object>();
            // A default TsWorkTask is empty, so the first step skips the status check.
            RecursivelyExecuteTaskOrPostProcess(workTasks, new TsWorkTask(), cancellationToken);

            return mRunningTask.Task;
        }

        private void RecursivelyExecuteTaskOrPostProcess(
            ICollection<TsWorkTask> workTasks,
            TsWorkTask previousTask,
            CancellationToken cancellationToken)
        {
            // The status of the finished task is read before the next one starts or the chain
            // completes, so an error stops the chain, the last task's too.
            if (!previousTask.IsEmpty)
            {
                var statusOfPreviousTask =
                    mTaskBulletin.GetTaskStatusUsingActivityTrace(previousTask.TaskToken);
                if (statusOfPreviousTask.IsError || statusOfPreviousTask.IsException)
                {
                    mRunningTask.SetException(new TcUnhandledException(statusOfPreviousTask.Message));
                    return;
                }
            }

            if (workTasks.Any())
            {
                // Tasks run in the collection's enumeration order, and the caller's collection is
                // emptied as they are queued.
                var task = workTasks.First();

                // Cancellation is checked only before queuing the next task; a task already
                // running is not interrupted.
                if (cancellationToken.IsCancellationRequested)
                {
                    mRunningTask.SetCanceled();
                    return;
                }

                var workerTask = mTaskFactory.CreateAndQueueTask(
                    task.TaskId,
                    task.TaskParam,
                    task.TaskToken);

                // Remove locates the task through TsWorkTask's value equality over ID, param and
                // token.
                workTasks.Remove(task);

                mTaskBulletin.RegisterCallbackOnCompletion(
                    workerTask.TaskStatusToken,
                    () =>
                        {
                            RecursivelyExecuteTaskOrPostProcess(workTasks, task, cancellationToken);
                        });
            }
            else
            {
                // Reached only when the list is empty and the last task did not fail.
                mRunningTask.SetResult(null);
            }
        }
    }
}

/*
 * Runs the constructor's action on enqueued items one at a time, in FIFO order, on a background
 * Task. Enqueue adds under the items lock, then starts a worker only if processingTask is null,
 * checked under syncRoot. The worker tests for an empty queue and clears processingTask in one
 * step under syncRoot, so an item added after a worker exits always finds processingTask null and
 * starts a new worker. Exceptions from the action are offered to UnhandledExceptionThrown
 * subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Calmezo.Connector.Threading
{
    public class AsyncQueueProcessor<T>
    {
        private readonly object syncRoot = new object();
        private readonly Queue<T> items = new Queue<T>();

        private Action<T> processAction;
        private Task processingTask;

        public AsyncQueueProcessor( Action<T> action)
        {
            Check.ThrowIfArgIsNull(action, nameof(action));
            processAction = action;
        }

        public event EventHandler<ExceptionEventArgs> UnhandledExceptionThrown;

        public void Enqueue(T item)
        {
            lock (items)
            {
                items.Enqueue(item);
            }
            EnsureDequeueProcess();
        }

        protected virtual void OnUnhandledExceptionThrown(HandleableExceptionEventArgs args)
        {
            UnhandledExceptionThrown.Raise(this, args);
        }

        private void EnsureDequeueProcess()
        {
            lock (syncRoot)
            {
                if (Check.IsNotNull(processingTask))
                {
                    return;
                }

                ProcessQueue();
            }
        }

        private void ProcessQueue()
        {
            lock (syncRoot)
            {
                Task task = null;
                // task is assigned before Start because the lambda reads it to identify itself
                // when clearing processingTask.
                processingTask = task = new Task(() =>
                {
                    try
                    {
                        ProcessQueueWorker(task);
                    }
                    catch (Exception ex)
                    {
                        // If no handler sets Handled, the rethrow ends the Task as Faulted; either
                        // way this worker stops, and items still queued wait for the next Enqueue
                        // to start a new worker.
                        var args = new HandleableExceptionEventArgs(ex);
                        OnUnhandledExceptionThrown(args);
                        if (!args.Handled)
                        {
                            throw;
                        }
                    }
                    finally
                    {
                        lock (syncRoot)
                        {
                            // Compares against this task so a newer worker's reference is never
                            // cleared.
                            Interlocked.CompareExchange(ref processingTask, null, task);
                        }
                    }
                });
                task.Start();
            }
        }

        private void ProcessQueueWorker(Task currentTask)
        {
            while (true)
            {
                var item = default(T);
                lock (syncRoot)
                {
                    lock (items)
                    {
                        if (items.Count < 1)
                        {
                            Interlocked.CompareExchange(ref processingTask, null, currentTask);
                            return;
                        }

                        item = items.Dequeue();
                    }
                }

                // Items that Check.IsNull reports are dropped without calling the action.
                if (Check.IsNull(item))
                {
                    continue;
                }

                processAction(item);
            }
        }
    }
}

/*
 * Runs queued actions one at a time, in the order they were added, on a single long-running
 * background worker. AddTask enqueues an action and signals the event. The worker then wakes,
 * drains the whole queue through ExecuteList and raises Waiting. _current is shared between the
 * worker and callers: SendAgain re-runs it, and Clear empties the queue and releases its Blocker.
 * A blocking action holds the worker until its Blocker is set, so every later action waits.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

#endregion

namespace Brimerel.MIP.Platform.ExecutionEngine
{
    public class CommandExecutor : ICommandExecutor
    {
        /// <summary>
        /// Auto-reset, so several Set calls before the worker wakes give one wake; that is enough
        /// because ExecuteList drains until the queue is empty.
        /// </summary>
        private readonly AutoResetEvent _newTasks = new AutoResetEvent(false);
        private CancellationTokenSource _cancellationSource;
        private IAction _current;
        private ConcurrentQueue<IAction> _taskQueue = new ConcurrentQueue<IAction>();

        public CommandExecutor()
        {
            _cancellationSource = new CancellationTokenSource();
            var taskFactory = new TaskFactory();
            taskFactory.StartNew(t =>
                {
                    while (!((CancellationToken) t).IsCancellationRequested)
                    {
                        _newTasks.WaitOne();
                        ExecuteList(_taskQueue);
                        // Raised on the worker thread with null event args, once per drain rather
                        // than once per action.
                        Waiting?.Invoke(this, null);
                    }
                },
                _cancellationSource.Token, TaskCreationOptions.LongRunning);
        }

        public event EventHandler Waiting;

        public void ExcuteImmediately(IAction command)
        {
            // Runs on the caller's thread, outside the queue, and leaves _current unchanged.
            command.Execute();
        }

        public void AddTask(IAction command)
        {
            _taskQueue.Enqueue(command);
            _newTasks.Set();
        }


        public void SendAgain()
        {
            // The worker may set _current at any time, so it is read once.
            var current = _current;
            if (current != null)
                current.Execute();
        }

        public void Clear()
        {
            IAction removed;
            while (_taskQueue.TryDequeue(out removed))
            {
                //NOP
            }
            var current = _current;
            if (current != null)
            {
                // Setting the Blocker frees a worker held in ExecuteList, which then finds the
                // emptied queue and returns.
                if (current.IsBlocking)
                    current.Blocker.Set();
            }
            
        }

        public void Stop()
        {
            // Cancellation is only checked between drains, so an idle worker is woken to exit; a
            // worker waiting on a Blocker keeps waiting.
            _cancellationSource.Cancel();
            _newTasks.Set();
        }

        public bool HasTasks()
        {
            if (_taskQueue.Count > 0)
                return true;
            return false;
        }

        public void ExecuteList(ConcurrentQueue<IAction> queue)
        {
            // TryDequeue writes straight into _current, so the last action stays there after the
            // drain and SendAgain can repeat it.
            while (queue.Count > 0)
                if (queue.TryDequeue(out _current))
                {
                    _current.Execute();
                    if (_current.IsBlocking)
                        _current.Blocker.WaitOne();
                }
        }
    }
}

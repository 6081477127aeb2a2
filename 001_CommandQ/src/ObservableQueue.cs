using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static CommandQ.Declaration;

namespace CommandQ
{
    /// <summary>
    /// Runs queued commands one at a time on a single background worker started by the first
    /// Enqueue while idle.
    /// </summary>
    public class ObservableQueue
    {
        private readonly Queue<TaskItem> _queue = new Queue<TaskItem>();
        private readonly object _lock = new object();
        private int _activeTasks = 0;
        private bool _isProcessing = false;
        private TaskCompletionSource<bool> _completionSource;
        public bool AllTasksProcessed { get; private set; } = true;

        public event Action<TaskItem> TaskItemEnqueued;
        public event Action<TaskItem> TaskItemDequeued;
        public event Action<TaskItem> TaskItemCompleted; // Event for when a task is completed

        public void Enqueue(TaskItem item)
        {
            lock (_lock)
            {
                // Resets the flag set when an earlier failure cleared the queue, but only once
                // that run has fully stopped.
                if (_queue.Count == 0 && !_isProcessing)
                {
                    AllTasksProcessed = true;
                }

                _queue.Enqueue(item);
                TaskItemEnqueued?.Invoke(item);

                // A fresh completion source per run, or after a clear completed the current one,
                // so waiters from a finished run are not tied to the new items.
                if (_completionSource == null || _completionSource.Task.IsCompleted)
                {
                    _completionSource = new TaskCompletionSource<bool>();
                }

                if (!_isProcessing)
                {
                    _isProcessing = true;
                    Task.Run(() => ProcessQueue());
                }
            }
        }

        private void ProcessQueue()
        {
            while (true)
            {
                TaskItem item;
                lock (_lock)
                {
                    // The queue is only dequeued under the lock, so an empty queue here normally
                    // means the run is done.
                    if (_queue.Count == 0)
                    {
                        if (_activeTasks == 0)
                        {
                            _isProcessing = false;
                            _completionSource?.TrySetResult(true); // Notify completion
                            break;
                        }
                        // Wait for active tasks to complete
                        continue;
                    }
                    item = _queue.Dequeue();
                    _activeTasks++;
                }

                try
                {
                    // Events run on the worker thread outside the lock; a handler that throws is
                    // logged and the worker goes on with the next item.
                    TaskItemDequeued?.Invoke(item);
                    item.Execute(); // Execute the task item
                    TaskItemCompleted?.Invoke(item);

                    // Any negative Result counts as failure here, not only the retryable range.
                    if (item.Result < 0 && item.EmptyQIfErr)
                    {
                        // Clear the queue if the task fails and EmptyQIfErr is true
                        _logWriter.DebugLog($"Task \"{item.Cmd}\" failed. Clearing the queue...");
                        AllTasksProcessed = false;
                        // Clearing also completes the current waiters; this worker then marks the
                        // queue idle, so the next Enqueue starts a new worker.
                        lock (_lock)
                        {
                            ClearQueue();
                            _isProcessing = false;
                        }
                        break; // Exit the processing loop
                    }
                }
                catch (Exception ex)
                {
                    _logWriter.ExceptionLog($"Task \"{item.Cmd}\" event handler failed. Exception: {ex.Message}");
                }
                finally
                {
                    lock (_lock)
                    {
                        if (_activeTasks > 0) // Only decrement if we incremented
                        {
                            _activeTasks--;
                        }
                    }
                }
            }
        }

        public void ClearQueue()
        {
            lock (_lock)
            {
                _queue.Clear();
                // Forces the count to zero, so the finally block's decrement is guarded against
                // going negative. A worker still running its item stays the only worker, and
                // marks the queue idle when it finds the queue empty.
                _activeTasks = 0;
                _completionSource?.TrySetResult(true);
            }
        }

        /// <summary>
        /// Returns the current run's task; a run that ends by a failure-triggered clear still
        /// completes it, so check AllTasksProcessed afterwards.
        /// </summary>
        public Task WaitForCompletionAsync()
        {
            lock (_lock)
            {
                if (_queue.Count == 0 && _activeTasks == 0)
                {
                    return Task.CompletedTask; // Already completed
                }

                // Return the task associated with the completion source
                return _completionSource?.Task ?? Task.CompletedTask;
            }
        }
    }
}

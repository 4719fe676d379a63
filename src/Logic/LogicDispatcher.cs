using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Shared.Client.Logic
{
    /// <summary>
    /// Runs work on the logic thread of a program, which takes it between its cycles; the caller
    /// waits for the result. Without an attached logic thread, or on it, work runs at once.
    /// </summary>
    public class LogicDispatcher
    {
        private static readonly ConditionalWeakTable<object, LogicDispatcher> Dispatchers = new();

        private readonly Queue<(Func<object?> Work, TaskCompletionSource<object?> Result)> _queue = new();
        private int _threadId = -1;

        /// <summary>
        /// The dispatcher of the program the owner belongs to.
        /// </summary>
        public static LogicDispatcher For(object owner) => Dispatchers.GetValue(owner, _ => new LogicDispatcher());

        public void Attach() => _threadId = Environment.CurrentManagedThreadId;

        /// <summary>
        /// Work from now on runs on its caller's thread; waiting work runs at once.
        /// </summary>
        public void Detach()
        {
            lock (_queue)
            {
                _threadId = -1;
            }

            RunPending();
        }

        public object? Invoke(Func<object?> work)
        {
            var result = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_queue)
            {
                if (_threadId == -1 || _threadId == Environment.CurrentManagedThreadId)
                {
                    return work();
                }

                _queue.Enqueue((work, result));
            }

            try
            {
                return result.Task.GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                ExceptionDispatchInfo.Capture(e).Throw();
                throw;
            }
        }

        public void RunPending()
        {
            while (true)
            {
                (Func<object?> Work, TaskCompletionSource<object?> Result) item;
                lock (_queue)
                {
                    if (!_queue.TryDequeue(out item))
                    {
                        return;
                    }
                }

                try
                {
                    item.Result.SetResult(item.Work());
                }
                catch (Exception e)
                {
                    item.Result.SetException(e);
                }
            }
        }
    }
}

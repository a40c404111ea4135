/*
 * Chains a continuation onto a task and returns a separate task that finishes only after that
 * continuation has run, but carries the original task's outcome rather than the continuation's.
 * Each call builds a small state object holding the source task and a TaskCompletionSource. The
 * follow-up on the continuation calls CompleteFrom, which copies the source's cancellation, fault
 * or result onto that completion source. The generic path copies the source's result, while the
 * untyped path completes with null through a shared cached delegate.
 */
using System;
using System.Threading.Tasks;
using AsyncExtensions;

namespace AsyncExtensions
{
    internal static class TaskContinuationExtensions
    {
        public static Task<TResult> ContinueWithResult<TResult>(this Task<TResult> source, Action<Task<TResult>> action)
        {
            var state = new ResultContinuationState<TResult>();
            state.Source = source;
            // The action runs whatever the source's outcome, because ContinueWith is given no
            // options; a fault or cancellation in the source is reported afterwards through the
            // returned task.
            var task = state.Source.ContinueWith(action);
            state.Completion = new TaskCompletionSource<TResult>();
            task.ContinueWith(state.OnSourceCompleted);
            return state.Completion.Task;
        }

        public static Task ContinueWithTask(this object source, Action<Task> action)
        {
            var state = new ObjectContinuationState();
            // The cast throws InvalidCastException before anything is scheduled when source is not
            // a Task.
            state.Source = (Task)source;
            var task = state.Source.ContinueWith(action);
            state.Completion = new TaskCompletionSource<object>();
            task.ContinueWith(state.OnTaskCompleted);
            return state.Completion.Task;
        }

        private static void CompleteFrom<T>(TaskCompletionSource<T> completion, object source, Func<T> resultFactory)
        {
            // Cancellation is tested before fault, so a canceled source never yields an exception.
            bool isCanceled = ((Task)source).IsCanceled;
            bool flag = isCanceled;
            bool flag2 = flag;
            bool flag3 = flag2;
            if (flag3)
            {
                completion.SetCanceled();
            }
            else
            {
                bool isFaulted = ((Task)source).IsFaulted;
                bool flag4 = isFaulted;
                bool flag5 = flag4;
                bool flag6 = flag5;
                if (flag6)
                {
                    // SetException wraps the source's AggregateException again, so awaiting the
                    // returned task throws that AggregateException rather than its inner
                    // exception.
                    completion.SetException(((Task)source).Exception);
                }
                else
                {
                    completion.SetResult(resultFactory());
                }
            }
        }

        private sealed class ResultContinuationState<TResult>
        {
            internal void OnSourceCompleted(Task completed)
            {
                // ResultFactory is created on first use and then reused; GetSourceResult is only
                // reached on success, so reading Result here neither blocks nor throws.
                CompleteFrom(Completion, Source, ResultFactory ?? (ResultFactory = GetSourceResult));
            }

            internal TResult GetSourceResult()
            {
                return Source.Result;
            }

            public TaskCompletionSource<TResult> Completion;

            public Task<TResult> Source;

            public Func<TResult> ResultFactory;
        }

        private sealed class ObjectContinuationState
        {
            internal void OnTaskCompleted(Task completed)
            {
                CompleteFrom(Completion, Source, DelegateCache.CachedFactory ?? (DelegateCache.CachedFactory = DelegateCache.Default.ReturnNull));
            }

            public TaskCompletionSource<object> Completion;

            public Task Source;
        }

        [Serializable]
        private sealed class DelegateCache
        {
            internal object ReturnNull()
            {
                return null;
            }

            public static readonly DelegateCache Default = new DelegateCache();

            public static Func<object> CachedFactory;
        }
    }
}

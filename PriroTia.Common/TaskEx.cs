/*
 * Fire-and-forget awaiting with exception logging, plus continuation helpers that run a callback
 * only on success, on fault, or block until any outcome.
 */
using System;
using System.Threading.Tasks;

namespace PriroTia.Common
{
    public static class TaskEx
    {
        /// <summary>
        /// async void lets callers drop the task, and any exception is caught and passed to
        /// Log.Error instead of escaping.
        /// </summary>
        public static async void Forget(this Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
        }

        public static async void Forget(this Task task, bool silent)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!silent) Log.Error(ex, false);
            }
        }

        /// <summary>
        /// OnlyOnRanToCompletion skips f when the antecedent faults or is cancelled, and the
        /// returned task is then cancelled.
        /// </summary>
        public static Task<R> Then<R, TResult>(this Task<TResult> self, Func<TResult, R> f)
            => self.ContinueWith(t => f(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion);

        public static Task Then(this Task self, Action f)
            => self.ContinueWith(_ => f(), TaskContinuationOptions.OnlyOnRanToCompletion);

        public static Task Then(this Task self, Action<Task> f)
            => self.ContinueWith(f, TaskContinuationOptions.OnlyOnRanToCompletion);

        /// <summary>
        /// f receives the AggregateException only when faulted.
        /// </summary>
        public static Task Catch(this Task self, Action<Exception> f) => self.ContinueWith(t => { if (t.IsFaulted) { f(t.Exception); } });

        /// <summary>
        /// The empty continuation runs on any outcome, so Wait blocks without rethrowing the
        /// antecedent's fault.
        /// </summary>
        public static void Done(this Task self) => self.ContinueWith(_ => { }).Wait();

    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace App.Sync
{
    internal class ThrottledForEach
    {
        /// <summary>
        /// Asynchronously executes a <c>foreach</c> operation on an System.Collections.Generic.IEnumerable&lt;T&gt;
        /// in which each iteration of the loop runs concurrently.
        /// </summary>
        /// <typeparam name="T">The type of the data.</typeparam>
        /// <param name="enumerable">An enumerable data source.</param>
        /// <param name="maxDegreeOfParallelism">A threshold on the number of asynchronous operations that may run concurrently.</param>
        /// <param name="body">An asynchronous function to invoke for each item in the enumerable data source.</param>
        /// <param name="handleException">An action to invoke for each exception that occurs during the execution of the asynchronous body operation.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>A task that represents the entire for each operation.</returns>
        public static async Task ForEachAsync<T>(IEnumerable<T> enumerable, int maxDegreeOfParallelism, Func<T, Task> body, Action<T, Exception> handleException, CancellationToken cancellationToken)
        {
            using SemaphoreSlim semaphore = new SemaphoreSlim(maxDegreeOfParallelism);
            List<Task> tasks = new List<Task>();
            foreach (var element in enumerable)
            {
                try
                {
                    // A cancelled wait is swallowed here so the check below decides the exit.
                    await semaphore.WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    // Starts no more items; those already started are awaited below, so they
                    // release the semaphore before it is disposed.
                    break;
                }

                async Task TaskWrapper()
                {
                    try
                    {
                        await body(element);
                    }
                    catch (Exception ex) // Ignore exception to avoid unhandled exception.
                    {
                        // Each failure goes to the handler so one failing item does not fault the
                        // whole loop.
                        handleException(element, ex);
                    }
                    finally
                    {
                        // Released in finally so a failing item still frees its slot; otherwise
                        // the loop would stall after maxDegreeOfParallelism failures.
                        semaphore.Release();
                    }
                }

                // If the token is cancelled before the task starts, the body never runs and the
                // slot is not released.
                tasks.Add(Task.Run(TaskWrapper, cancellationToken));
            }

            // Wait for the tasks to complete.
            try
            {
                // Cancelled tasks surface here as TaskCanceledException and are ignored, so
                // cancellation ends the loop quietly.
                await Task.WhenAll(tasks.ToArray());
            }
            catch (TaskCanceledException)
            {
            }
        }
    }
}

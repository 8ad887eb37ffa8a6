using System;
using System.IO;
using System.Threading;

namespace Telvovo.Threading
{
    using Telvovo.Threading.Extensions;

    /// <summary>
    /// Task object.
    /// </summary>
    public abstract class Task
    {
        /// <summary>
        /// Threading.Thread wrapper.
        /// </summary>
        private Thread thread;

        /// <summary>
        /// Task completed.
        /// </summary>
        protected ManualResetEvent stopped = new ManualResetEvent(true);

        /// <summary>
        /// Cancellation requested.
        /// </summary>
        protected ManualResetEvent cancellationRequired = new ManualResetEvent(false);

        /// <summary>
        /// In case, running routine.
        /// </summary>
        protected abstract void Routine();

        /// <summary>
        /// Starts the Task.
        /// </summary>
        /// <exception cref="InvalidOperationException">Task already runned.</exception>
        public void Start()
        {
            // Start is allowed only after the previous run has finished, so a Task can be run
            // again. Both events are reset before the thread starts, so the routine never sees a
            // stale cancel.
            if (IsCompleted)
            {
                cancellationRequired.Reset();
                stopped.Reset();
                // stopped is set after Routine returns. IsCompleted and Wait both watch it.
                thread = new Thread(() => { Routine(); stopped.Set(); });
                thread.Start();
                return;
            }

            throw new InvalidOperationException("Task already runned.");
        }

        /// <summary>
        /// Stops the Task.
        /// </summary>
        public void Stop()
        {
            // Waits with no timeout. Routine must poll IsCancellationRequired or wait through
            // WaitComplete to notice the cancel.
            cancellationRequired.Set();
            Wait(Timeout.Infinite);
        }

        /// <summary>
        /// Cancellation requested.
        /// </summary>
        public bool IsCancellationRequired => cancellationRequired.WaitOne(0);

        /// <summary>
        /// Task completed.
        /// </summary>
        public bool IsCompleted => stopped.WaitOne(0);

        /// <summary>
        /// Waits task until timeout milliseconds if cancellation not required.
        /// </summary>
        /// <param name="msTimeout">The number of milliseconds to wait, or System.Threading.Timeout.Infinite (-1) to wait indefinitely.</param>
        /// <param name="cancellationRequired">The ManualResetEvent object.</param>
        /// <returns>true if task set, otherwise false.</returns>
        public bool Wait(WaitHandle cancellationRequired, int msTimeout = Timeout.Infinite)
        {
            // The parameter hides the field, so the caller's handle is used, not the task's own.
            return stopped.Wait(cancellationRequired, msTimeout);
        }

        /// <summary>
        /// Wait complete async operation.
        /// </summary>
        protected bool WaitComplete(IAsyncResult asyncOperation, int msTimeout = Timeout.Infinite)
        {
            // Uses the task's own cancel event, so Stop ends the wait. The asynchronous operation
            // itself is left pending.
            return asyncOperation.AsyncWaitHandle.Wait(cancellationRequired, msTimeout);
        }

        /// <summary>
        /// Reads count bytes from the stream, in as many reads as they take.
        /// </summary>
        /// <returns>true if all bytes read, otherwise false (cancel operation or end of stream).</returns>
        protected bool ReadComplete(Stream stream, byte[] buffer, int count)
        {
            var offset = 0;
            while (offset < count)
            {
                // Each pass asks only for the remaining bytes, since one read may return fewer.
                var iar = stream.BeginRead(buffer, offset, count - offset, null, stream);
                if (WaitComplete(iar) == false)
                {
                    return false;
                }

                var read = stream.EndRead(iar);
                // Zero bytes means the other end closed.
                if (read == 0)
                {
                    return false;
                }

                offset += read;
            }

            return true;
        }

        /// <summary>
        /// Waits task until timeout milliseconds.
        /// </summary>
        /// <param name="msTimeout">The number of milliseconds to wait, or System.Threading.Timeout.Infinite (-1) to wait indefinitely.</param>
        /// <returns>true if task set, otherwise false.</returns>
        public bool Wait(int msTimeout = Timeout.Infinite)
        {
            return stopped.WaitOne(msTimeout);
        }
    }
}

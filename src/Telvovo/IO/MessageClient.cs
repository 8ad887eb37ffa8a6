using System.Collections.Generic;
using System.Threading;
using Telvovo.Threading;

namespace Telvovo.IO
{
    /// <summary>
    /// Message IPC client object.
    /// </summary>
    public abstract class MessageClient : Task
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        protected MessageClient()
        {
            responseReceived = false;
        }

        /// <summary>
        /// Sends data and waits for a response until timeout milliseconds.
        /// </summary>
        /// <param name="data">Request data.</param>
        /// <param name="msTimeout">Timeout milliseconds.</param>
        /// <returns>true, If data transfer completed. Otherwise false.</returns>
        public bool Send(byte[] data, int msTimeout = Timeout.Infinite)
        {
            // Returns false without starting anything while an earlier send is still running.
            if (prepareRequest(data) == false)
            {
                return false;
            }

            Start();
            // On timeout the worker keeps running and the result is false. Later Sends return
            // false until that worker ends.
            Wait(msTimeout);
            return responseReceived;
        }

        /// <summary>
        /// Sends data and waits for a response until timeout milliseconds or cancel operation.
        /// </summary>
        /// <param name="data">Request data.</param>
        /// <param name="cancellationRequired">Cancel operation.</param>
        /// <param name="msTimeout">Timeout milliseconds.</param>
        /// <returns>true, If data transfer completed. Otherwise false.</returns>
        public bool Send(byte[] data, WaitHandle cancellationRequired, int msTimeout = Timeout.Infinite)
        {
            if (prepareRequest(data) == false)
            {
                return false;
            }

            Start();
            // A cancel signal only ends this wait; the worker is not stopped.
            Wait(cancellationRequired, msTimeout);

            return responseReceived;
        }

        /// <summary>
        /// Returns Respond data.
        /// </summary>
        public byte[] Response { get; private set; }

        /// <summary>
        /// Thread function.
        /// </summary>
        protected override void Routine()
        {
            // Send routine
            var tmpResponse = new List<byte>();
            try
            {
                responseReceived = SendRoutine(request, tmpResponse);
            }
            catch (System.IO.IOException)
            {
                // The pipe broke while sending: the send failed.
                responseReceived = false;
            }
            // Null after any failure and replaced by each completed send. It holds this send's
            // data only when Send returned true.
            Response = responseReceived ? tmpResponse.ToArray() : null;
        }

        /// <summary>
        /// Prepare request. Checks that object is avialable for send data.
        /// </summary>
        /// <param name="request">Request data.</param>
        /// <returns>true if object is available, otherwise false.</returns>
        private bool prepareRequest(byte[] request)
        {
            if (IsCompleted == false)
            {
                return false;
            }

            // Cleared before Start, so a timed-out wait cannot report the previous send's result.
            responseReceived = false;
            this.request = request;

            return true;
        }

        /// <summary>
        /// Send routine.
        /// </summary>
        /// <param name="request">Request</param>
        /// <param name="response">Response. (return)</param>
        /// <returns>true if sending completed, otherwise false.</returns>
        protected abstract bool SendRoutine(byte[] request, List<byte> response);

        /// <summary>
        /// Response received flag
        /// </summary>
        private bool responseReceived;

        /// <summary>
        /// Request data.
        /// </summary>
        private byte[] request;
    }
}

using System.Collections.Generic;
using System.Threading;
using Telvovo.Threading;
using Telvovo.Threading.Extensions;

namespace Telvovo.IO
{
    /// <summary>
    /// Message IPC server object.
    /// </summary>
    public abstract class MessageServer : Task
    {
        /// <summary>
        /// Request handler function.
        /// </summary>
        public delegate void RequestHandler(MessageServer source, object param, byte[] request, List<byte> response);

        /// <summary>
        /// Request handler.
        /// </summary>
        private RequestHandler requestHandler;

        /// <summary>
        /// Request handler parameter.
        /// </summary>
        private object handlerParam;

        /// <summary>
        /// Create result ready event.
        /// </summary>
        private ManualResetEvent hasCreateResult;

        /// <summary>
        /// Create result.
        /// </summary>
        private bool createResult;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="handler">Request handler function,</param>
        /// <param name="handlerParam">Request handler parameter.</param>
        protected MessageServer(RequestHandler handler, object handlerParam)
        {
            // Once ListenRoutine sets this, it stays set, and later WaitCreate calls return at
            // once.
            hasCreateResult = new ManualResetEvent(false);
            createResult = false;

            // The handler may be null. PipeMessageServer then answers every request with an empty
            // response.
            requestHandler = handler;
            this.handlerParam = handlerParam;
        }

        /// <summary>
        /// Waits until message processing starting, but not longer then timeout milliseconds.
        /// </summary>
        /// <param name="msTimeout">Timeout to wait in milliseconds.</param>
        /// <returns>FALSE, if timeout. TRUE, if create message processing routine. Otherwise FALSE.</returns>
        public bool WaitCreate(int msTimeout = Timeout.Infinite)
        {
            // False covers both a timeout and a failed create; the result alone does not tell them
            // apart.
            if (hasCreateResult.WaitOne(msTimeout) == false)
            {
                return false;
            }

            return createResult;
        }

        /// <summary>
        /// Waits until message processing starting, but not longer then timeout milliseconds or canceled.
        /// </summary>
        /// <param name="cancellationRequired">The ManualResetEvent object.</param>
        /// <param name="msTimeout">Timeout to wait in milliseconds.</param>
        /// <returns>FALSE, if timeout or cancel operation. TRUE, if create message processing routine. Otherwise FALSE.</returns>
        public bool WaitCreate(WaitHandle cancellationRequired, int msTimeout = Timeout.Infinite)
        {
            // False also when cancellationRequired fires first. If both are set, the create result
            // is returned.
            if (hasCreateResult.Wait(cancellationRequired, msTimeout) == false)
            {
                return false;
            }

            return createResult;
        }

        /// <summary>
        /// Thread function.
        /// </summary>
        protected override void Routine()
        {
            // ListenRoutine must write createResult before setting hasCreateResult, because
            // WaitCreate reads the flag right after the event.
            ListenRoutine(hasCreateResult, ref createResult, requestHandler, handlerParam);
        }

        /// <summary>
        /// Listen routine.
        /// </summary>
        /// <param name="hasCreateResult">Create result message. This function must call Set() method after generate createResult value.</param>
        /// <param name="createResult">[out] Create result. TRUE if created, otherwise FALSE.</param>
        /// <param name="handler">Request handler</param>
        /// <param name="handlerParam">Handler parameter.</param>
        protected abstract void ListenRoutine(ManualResetEvent hasCreateResult, ref bool createResult, RequestHandler handler, object handlerParam);
    }
}

using System.Threading;
using Telvovo.Threading;
using Telvovo.Threading.Extensions;

namespace Telvovo.IO
{
    /// <summary>
    /// Stream server.
    /// </summary>
    public abstract class StreamServer : Task
    {
        /// <summary>
        /// Data handler function.
        /// </summary>
        public delegate void DataHandler(StreamServer source, object param, byte[] data);

        /// <summary>
        /// Data handler.
        /// </summary>
        private DataHandler dataHandler;

        /// <summary>
        /// Data handler parameter.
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
        /// <param name="handler">Data handler function.</param>
        /// <param name="handlerParam">Data handler parameter.</param>
        protected StreamServer(DataHandler handler, object handlerParam)
        {
            // Set once ListenRoutine has written createResult; it is never reset here.
            hasCreateResult = new ManualResetEvent(false);
            createResult = false;

            // The handler may be null; it goes to ListenRoutine unchanged.
            dataHandler = handler;
            this.handlerParam = handlerParam;
        }

        /// <summary>
        /// Waits until message processing complete, but not longer then timeout milliseconds.
        /// </summary>
        /// <param name="msTimeout">Timeout to wait in milliseconds.</param>
        /// <returns>FALSE, if timeout. TRUE, if create message processing routine. Otherwise FALSE.</returns>
        private bool WaitCreate(int msTimeout = Timeout.Infinite)
        {
            // False covers both a timeout and a failed create.
            if (hasCreateResult.WaitOne(msTimeout) == false)
            {
                return false;
            }

            return createResult;
        }

        /// <summary>
        /// Waits until message processing complete, but not longer then timeout milliseconds or canceled.
        /// </summary>
        /// <param name="cancellationRequired">The ManualResetEvent object.</param>
        /// <param name="msTimeout">Timeout to wait in milliseconds.</param>
        /// <returns>FALSE, if timeout or cancel operation. TRUE, if create message processing routine. Otherwise FALSE.</returns>
        private bool WaitCreate(WaitHandle cancellationRequired, int msTimeout = Timeout.Infinite)
        {
            // If both handles are set, the create result is returned.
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
            // The subclass must write createResult before setting hasCreateResult, because
            // WaitCreate reads the flag right after the event.
            ListenRoutine(hasCreateResult, ref createResult, dataHandler, handlerParam);
        }

        /// <summary>
        /// Listen routine.
        /// </summary>
        /// <param name="hasCreateResult">Create result message. This function must call Set() method after generate createResult value.</param>
        /// <param name="createResult">[out] Create result. Set the result to TRUE if created, otherwise FALSE.</param>
        /// <param name="handler">Data handler</param>
        /// <param name="handlerParam">Handler parameter.</param>
        protected abstract void ListenRoutine(ManualResetEvent hasCreateResult, ref bool createResult, DataHandler handler, object handlerParam);
    }
}

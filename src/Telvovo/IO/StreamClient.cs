using System.Threading;
using Telvovo.Threading;
using Telvovo.Threading.Extensions;

namespace Telvovo.IO
{
    /// <summary>
    /// Stream client.
    /// </summary>
    public abstract class StreamClient : Task
    {
        /// <summary>
        /// Data array.
        /// </summary>
        private byte[] data;

        /// <summary>
        /// Wait connect event.
        /// </summary>
        private ManualResetEvent hasConnectedResult;

        /// <summary>
        /// Connect result.
        /// </summary>
        private bool connectedResult;

        /// <summary>
        /// Wait data-ready handler.
        /// </summary>
        private ManualResetEvent dataReady;

        /// <summary>
        /// Data sended flag.
        /// </summary>
        private ManualResetEvent dataSended;

        /// <summary>
        /// Constructor.
        /// </summary>
        protected StreamClient()
        {
            // SendRoutine sets this once it has written connectedResult; it is never reset here.
            hasConnectedResult = new ManualResetEvent(false);
            connectedResult = false;

            dataReady = new ManualResetEvent(false);
            // Starts set, meaning idle, so the first Send is accepted without waiting.
            dataSended = new ManualResetEvent(true);
        }

        /// <summary>
        /// Send routine.
        /// </summary>
        /// <param name="hasConnectedResult">Object must call Set() method after generate connectedResult value.</param>
        /// <param name="connectedResult">[out] Connect result. TRUE if connected, otherwise FALSE.</param>
        /// <param name="dataReady">For waiting start send data event.</param>
        /// <param name="dataSended">Object must call Set() method after complete send routine.</param>
        /// <param name="data">Data will be send.</param>
        protected abstract void SendRoutine(ManualResetEvent hasConnectedResult, ref bool connectedResult, ManualResetEvent dataReady, ManualResetEvent dataSended, ref byte[] data);

        /// <summary>
        /// Waits while client process connect command, but not longer then timeout milliseconds.
        /// </summary>
        /// <param name="msTimeout">Timeout milliseconds.</param>
        /// <returns>FALSE, if timeout. TRUE, if connected. Otherwise FALSE.</returns>
        public bool WaitConnect(int msTimeout = Timeout.Infinite)
        {
            // False both on timeout and after a failed connect.
            if (hasConnectedResult.WaitOne(msTimeout) == false)
            {
                return false;
            }

            return connectedResult;
        }

        /// <summary>
        /// Waits while client process connect command, but not longer then timeout milliseconds or canceled.
        /// </summary>
        /// <param name="cancellationRequired">Wait handle for canceling operation.</param>
        /// <param name="msTimeout">Timeout milliseconds.</param>
        /// <returns>FALSE, if timeout or cancel operation. TRUE, if connected. Otherwise FALSE.</returns>
        public bool WaitConnect(WaitHandle cancellationRequired, int msTimeout = Timeout.Infinite)
        {
            // False on timeout, on cancellation, or after a failed connect. If both handles are
            // set, the connect result is returned.
            if (hasConnectedResult.Wait(cancellationRequired, msTimeout) == false)
            {
                return false;
            }

            return connectedResult;
        }

        /// <summary>
        /// Waits while client completed last send operation, but not longer then timeout milliseconds.
        /// </summary>
        /// <param name="msTimeout">Timeout milliseconds.</param>
        /// <returns>TRUE if client completed last send operation, otherwise FALSE.</returns>
        public bool WaitCanSend(int msTimeout = Timeout.Infinite)
        {
            // True means the previous buffer is finished, not that a connection exists.
            return dataSended.WaitOne(msTimeout);
        }

        /// <summary>
        /// Waits while client completed last send operation, but not longer then timeout milliseconds or canceled.
        /// </summary>
        /// <param name="cancellationRequired">Wait handle for canceling operation.</param>
        /// <param name="msTimeout">Timeout milliseconds.</param>
        /// <returns>FALSE, if timeout or cancel operation. TRUE, if client completed last send operation.</returns>
        public bool WaitCanSend(WaitHandle cancellationRequired, int msTimeout = Timeout.Infinite)
        {
            return dataSended.Wait(cancellationRequired, msTimeout);
        }

        /// <summary>
        /// Send data, if client completed last send operation. If data is NULL result is TRUE.
        /// </summary>
        /// <param name="data">Data will be send.</param>
        /// <returns>TRUE if started send operation, otherwise FALSE.</returns>
        public bool Send(byte[] data)
        {
            // If connetion not started, FALSE.
            if (hasConnectedResult.WaitOne(0) == false)
            {
                // Send never blocks. It refuses while connecting, after a failed connect, or while
                // the last buffer is still being sent.
                return false;
            }

            // If connetion has error, FALSE.
            if (connectedResult == false)
            {
                return false;
            }

            // Checks if processing last send message must be waiting.
            if (dataSended.WaitOne(0) == false)
            {
                return false;
            }

            // If data == NULL, then OK. (Have start sending operation)
            if (data == null)
            {
                // A null buffer reports success without handing anything to the worker, so it can
                // be used to test readiness.
                return true;
            }

            // Set datas.
            this.data = data;
            // data is stored and dataSended reset before dataReady is set. The worker thus sees
            // the new buffer, and a second Send in between is refused.
            dataSended.Reset();     // Send event not reached
            dataReady.Set();        // For waiting start send operation

            // Returns True. (Have started sending operation)
            return true;
        }

        /// <summary>
        /// Thread function.
        /// </summary>
        protected override void Routine()
        {
            try
            {
                // data is passed by reference, so the routine always reads the buffer most
                // recently stored by Send.
                SendRoutine(hasConnectedResult, ref connectedResult, dataReady, dataSended, ref data);
            }
            catch (System.IO.IOException)
            {
                // The pipe broke while sending: the routine ends, and Send reports false.
            }
        }
    }
}

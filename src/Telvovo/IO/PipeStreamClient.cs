using System.Threading;
using System.IO.Pipes;
using Telvovo.Threading.Extensions;
using System;

namespace Telvovo.IO
{
    /// <summary>
    /// Работает как клиент именованного канала.
    /// </summary>
    public class PipeStreamClient : StreamClient
    {
        private string serverName;
        private string pipeName;

        /// <summary>
        /// Создает экземпляр <see cref="PipeStreamClient"/>, используется для отправки потоковых данных через именованный канал.
        /// </summary>
        /// <param name="serverName">Имя сервера, на котором находится серверный именованный канал.</param>
        /// <param name="pipeName">Имя именованного канала.</param>
        public PipeStreamClient(string serverName, string pipeName)
        {
            this.serverName = serverName;
            this.pipeName = pipeName;
            // The constructor starts the background send routine, so both fields must be assigned
            // before Start is called.
            Start();
        }

        ///<inheritdoc cref="StreamClient.SendRoutine(ManualResetEvent, ref bool, ManualResetEvent, ManualResetEvent, ref byte[])"/>
        protected override void SendRoutine(ManualResetEvent hasConnectedResult, ref bool connectedResult, 
            ManualResetEvent dataReady, ManualResetEvent dataSended, ref byte[] data)
        {
            NamedPipeClientStream pipeClient = null;
            try
            {
                pipeClient = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            }
            catch
            {
                connectedResult = false;
                hasConnectedResult.Set();
                return;
            }

            while (!pipeClient.IsConnected)
            {
                try
                {
                    pipeClient.Connect(500);
                }
                catch (TimeoutException)
                {
                }
                if (IsCancellationRequired)
                {
                    // A waiter for the connect result is released, and the pipe is freed.
                    pipeClient.Dispose();
                    connectedResult = false;
                    hasConnectedResult.Set();
                    return;
                }
            }

            // connectedResult must be written before hasConnectedResult is signalled, so a waiter
            // that wakes on the event reads the final value.
            connectedResult = true;
            hasConnectedResult.Set();

            while (!IsCancellationRequired)
            {
                if (dataReady.Wait(cancellationRequired))
                {
                    // Resetting right after the wait means one signal sends the current data once,
                    // not again on the next loop pass.
                    dataReady.Reset();

                    IAsyncResult writeResult = pipeClient.BeginWrite(data, 0, data.Length, null, pipeClient);

                    // If the write does not complete, the routine ends without signalling
                    // dataSended, so a sender waiting on it is not released.
                    if (!WaitComplete(writeResult))
                        break;

                    pipeClient.EndWrite(writeResult);

                    pipeClient.Flush();

                    // dataSended is raised only after EndWrite and Flush, so the sender may reuse
                    // or change the buffer only after the bytes have left this stream.
                    dataSended.Set();
                }
            }

            pipeClient.Dispose();
        }
    }
}

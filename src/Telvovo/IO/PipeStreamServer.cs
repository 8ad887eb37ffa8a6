using System;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using static Telvovo.IO.StreamServer;

namespace Telvovo.IO
{
    /// <summary>
    /// Работает как сервер именованного канала.
    /// </summary>
    public class PipeStreamServer : StreamServer
    {
        private string pipeName;
        private bool allAccess;
        private int bufferSize;

        /// <summary>
        /// Создает экземпляр <see cref="PipeStreamServer"/>, серверного именованного канала, используется для получения потоковых данных.
        /// </summary>
        /// <param name="bufferSize">Размер буффера с которым именованный канал будет получать данные.</param>
        /// <param name="pipeName">Имя именованного канала.</param>
        /// <param name="handler">Обработчик, который будет вызываться при получении данных <see cref="DataHandler"/>.</param>
        /// <param name="handlerParam">Параметр обработчика.</param>
        /// <param name="allAccess">По умолчанию <see langword="true"/>.</param>
        public PipeStreamServer(int bufferSize, string pipeName, DataHandler handler, object handlerParam = null, bool allAccess = true) : base(handler, handlerParam)
        {
            this.pipeName = pipeName;
            this.allAccess = allAccess;
            this.bufferSize = bufferSize;
            Start();
        }

        ///<inheritdoc cref="StreamServer.ListenRoutine(ManualResetEvent, ref bool, DataHandler, object)"/>
        protected override void ListenRoutine(ManualResetEvent hasCreateResult, ref bool createResult, DataHandler handler, object handlerParam)
        {
            NamedPipeServerStream pipeServer = null;
            try
            {
                // With a server instance limit of 1, a second server on the same pipe name fails
                // here and reports createResult as false.
                pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                createResult = true;
            }
            catch
            {
                createResult = false;
            }
            // The event is raised on both success and failure, so the caller waiting for the
            // creation result never blocks forever. createResult is written first, so it is final
            // when the event fires.
            hasCreateResult.Set();

            if (pipeServer == null)
                return;

            // One buffer is reused for every read. The handler gets this same array when a read
            // fills it, else a copy of just the bytes read. The next read overwrites the buffer, so
            // a handler must copy any bytes it keeps.
            var buffer = new byte[bufferSize];
            while (!IsCancellationRequired)
            {
                var connectionResult = pipeServer.BeginWaitForConnection(null, pipeServer);
                if (WaitComplete(connectionResult))
                {
                    pipeServer.EndWaitForConnection(connectionResult);
                    // A completed wait that left the pipe unconnected goes back to waiting for a
                    // client instead of reading.
                    if (!pipeServer.IsConnected)
                        continue;
                    while (!IsCancellationRequired)
                    {
                        var readResult = pipeServer.BeginRead(buffer, 0, buffer.Length, null, pipeServer);
                        if (!WaitComplete(readResult))
                        {
                            // The pipe is disconnected before the routine ends, so it is not left
                            // bound to a client.
                            pipeServer.Disconnect();
                            break;
                        }

                        // A read of 0 bytes means the client has gone: the pipe is freed for the
                        // next client, which the outer loop waits for.
                        var read = pipeServer.EndRead(readResult);
                        if (read == 0)
                        {
                            pipeServer.Disconnect();
                            break;
                        }
                        handler(this, handlerParam, read == buffer.Length ? buffer : buffer.Take(read).ToArray());
                    }
                }
            }

            // Dispose if the server is stopped, so the pipe name is free again.
            pipeServer.Dispose();
        }
    }
}

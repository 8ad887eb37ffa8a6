using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace Telvovo.IO
{
    /// <summary>
    /// High level Message server class implemented with named pipes.
    /// </summary>
    public class PipeMessageServer : MessageServer
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pipeName">The name of the pipe.</param>
        /// <param name="handler">Request handler function,</param>
        /// <param name="handlerParam">Request handler parameter.</param>
        /// <param name="allAccess">Allow access for ALL users.</param>
        public PipeMessageServer(string pipeName, RequestHandler handler, object handlerParam = null, bool allAccess = true)
            : base(handler, handlerParam)
        {
            this.pipeName = pipeName;
            this.allAccess = allAccess;

            // The listener thread starts here. WaitCreate tells whether the pipe was created.
            Start();
        }

        /// <summary>
        /// Listen routine.
        /// </summary>
        /// <param name="hasCreateResult">Create result message. This function must call Set() method after generate createResult value.</param>
        /// <param name="createResult">[out] Create result. TRUE if created, otherwise FALSE.</param>
        /// <param name="handler">Request handler</param>
        /// <param name="handlerParam">Handler parameter.</param>
        protected override void ListenRoutine(ManualResetEvent hasCreateResult, ref bool createResult, RequestHandler handler, object handlerParam)
        {
            NamedPipeServerStream npServerStream = null;

            try
            {
                // Only one instance of this pipe name is allowed, so a second server with the same
                // name sets createResult to false.
                npServerStream = new NamedPipeServerStream(
                    pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                createResult = true;
            }
            catch
            {
                createResult = false;
            }

            // Set only after createResult is written, so WaitCreate never reads a stale value.
            hasCreateResult.Set();

            if (npServerStream == null)
            {
                return;
            }

            // Serve until cancel operation.
            while (IsCancellationRequired == false)
            {
                try
                {
                    // Serves one client at a time. Each connection carries one request and one
                    // response, then is disconnected.
                    var iar = npServerStream.BeginWaitForConnection(null, npServerStream);
                    if (WaitComplete(iar) == false)
                    {
                        // With no timeout, a false result means cancellation, and the while test
                        // then ends the loop.
                        continue;
                    }

                    npServerStream.EndWaitForConnection(iar);

                    // Read message header.
                    if (npServerStream.IsConnected == false)
                    {
                        continue;
                    }

                    var messageHeader = new byte[4];
                    if (ReadComplete(npServerStream, messageHeader, 4) == false)
                    {
                        npServerStream.Disconnect();
                        continue;
                    }

                    // The request uses the same 4-byte length prefix as the response.
                    int messageLength = System.BitConverter.ToInt32(messageHeader, 0);

                    // Read message.
                    var messageData = new byte[messageLength];
                    if (ReadComplete(npServerStream, messageData, messageData.Length) == false)
                    {
                        npServerStream.Disconnect();
                        continue;
                    }

                    var responseData = new List<byte>();
                    // Without a handler, each request is answered with a zero-length response.
                    if (handler != null)
                    {
                        handler(this, handlerParam, messageData, responseData);
                    }

                    messageData = responseData.ToArray();
                    var messageDataHeader = System.BitConverter.GetBytes(messageData.Length);

                    iar = npServerStream.BeginWrite(messageDataHeader, 0, messageDataHeader.Length, null, npServerStream);
                    if (WaitComplete(iar) == false)
                    {
                        npServerStream.Disconnect();
                        continue;
                    }

                    npServerStream.EndWrite(iar);
                    iar = npServerStream.BeginWrite(messageData, 0, messageData.Length, null, npServerStream);
                    if (WaitComplete(iar) == false)
                    {
                        npServerStream.Disconnect();
                        continue;
                    }

                    npServerStream.EndWrite(iar);
                    npServerStream.Flush();
                }
                catch
                {
                }

                // Disconnect throws on a pipe that no client has connected to.
                try
                {
                    // Disconnecting on every pass frees the single instance for the next client.
                    npServerStream.Disconnect();
                }
                catch
                {
                }
            }

            // Dispose if target server closed.
            npServerStream.Dispose();
        }

        /// <summary>
        /// Pipe name.
        /// </summary>
        private string pipeName;

        /// <summary>
        /// If is true allow access for all users.
        /// </summary>
        private bool allAccess;
    }
}

using System.Collections.Generic;
using System.IO.Pipes;

namespace Telvovo.IO
{
    /// <summary>
    /// High level Message client class implemented with named pipes.
    /// </summary>
    public class PipeMessageClient : MessageClient
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serverName">The server machine name.</param>
        /// <param name="pipeName">The name of the pipe.</param>
        public PipeMessageClient(string serverName, string pipeName)
        {
            this.serverName = serverName;
            this.pipeName   = pipeName;
        }

        /// <summary>
        /// Send data routine.
        /// </summary>
        /// <param name="request">Request data.</param>
        /// <param name="response">Response data.</param>
        /// <returns>true if sending completed, otherwise false.</returns>
        protected override bool SendRoutine(byte[] request, List<byte> response)
        {
            // Open client stream.
            using (var npClientStream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                // Connect to the pipe or wait until the pipe is available.
                while (npClientStream.IsConnected == false)
                {
                    try
                    {
                        // Any connect failure, including the 500 ms timeout, ends the send with
                        // false. The loop never retries.
                        npClientStream.Connect(500);
                    }
                    catch (System.TimeoutException)
                    {
                        return false;
                    }
                    catch
                    {
                        return false;
                    }

                    // Stop operation if cancel it.
                    if (IsCancellationRequired)
                    {
                        // Checked after connecting, so a cancel raised during Connect still stops
                        // the send before anything is written.
                        return false;
                    }
                }

                // Write message header.
                var messageHeader = System.BitConverter.GetBytes(request.Length);
                // The request is framed as a 4-byte length in machine byte order, then the body;
                // the server reads it the same way. With no timeout, WaitComplete fails only on
                // cancellation. The pending write is then left unfinished and the stream disposed.
                var iar = npClientStream.BeginWrite(messageHeader, 0, messageHeader.Length, null, npClientStream);
                if (WaitComplete(iar) == false)
                {
                    return false;
                }

                npClientStream.EndWrite(iar);

                // Write message.
                iar = npClientStream.BeginWrite(request, 0, request.Length, null, npClientStream);
                if (WaitComplete(iar) == false)
                {
                    return false;
                }

                npClientStream.EndWrite(iar);
                npClientStream.Flush();

                // Read response header.
                var responseHeader = new byte[4];
                if (ReadComplete(npClientStream, responseHeader, 4) == false)
                {
                    return false;
                }

                int responseLength = System.BitConverter.ToInt32(responseHeader, 0);
                // A negative length counts as failure.
                if (responseLength < 0)
                {
                    return false;
                }

                // No response message.
                if (responseLength == 0)
                {
                    // A zero length is success with nothing added to the response.
                    return true;
                }
                
                // Read response.
                var responseData = new byte[responseLength];
                if (ReadComplete(npClientStream, responseData, responseData.Length) == false)
                {
                    return false;
                }

                response.AddRange(responseData);

                // Operation successful completed.
                return true;
            }
        }

        /// <summary>
        /// Server machine name.
        /// </summary>
        private string serverName;

        /// <summary>
        /// Pipe name.
        /// </summary>
        private string pipeName;
    }
}

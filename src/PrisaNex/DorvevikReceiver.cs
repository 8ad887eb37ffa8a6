/*
 * Keeps a TCP feed connection on a background thread. threadProc connects, reads length-prefixed
 * messages, answers most of them with a length-prefixed reply, and passes quotes and symbol lists
 * to the IDorvevikEventReceiver given to Start. A step counter drives the loop: 0 connects, 1 and
 * 2 exchange messages (2 once quotes arrive), 100 starts a countdown and 101 waits it out before
 * reconnecting. Start and Stop share the threadStop and threadStopped events with the thread. Log
 * lines queued by AddLog from any thread are drained under a lock and sent with quote replies.
 */
namespace PrisaNex
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Threading;
    using LMaxFeeder;

    public class DorvevikReceiver
    {
        /// <summary>
        /// Shared between AddLog callers and the feed thread, so every access locks the queue
        /// itself.
        /// </summary>
        readonly Queue<string> logs = new Queue<string>();
        /// <summary>
        /// Set by Stop or SetStopEvent; the loop polls it with a zero timeout before each step.
        /// </summary>
        ManualResetEvent threadStop;
        /// <summary>
        /// Set by the thread after its last use of either event, which releases the WaitOne in
        /// Stop.
        /// </summary>
        ManualResetEvent threadStopped;
        IDorvevikEventReceiver eventReceiver;
        /// <summary>
        /// Latest socket made by the thread, kept so Stop can close it from another thread and end
        /// a blocked read.
        /// </summary>
        TcpClient connection;
        string login;
        string password;
        string serverIp;
        int serverPort;
        /// <summary>
        /// When true, the Auth reply carries an extra int 1 after the credentials, and
        /// ConnectionsLimitReached is logged as connections closed.
        /// </summary>
        bool forceCloseAll;
        /// <summary>
        /// Copied into waitseconds at step 100; each unit is one one-second sleep at step 101, so
        /// 60 gives about a minute between a failure and the next connect.
        /// </summary>
        int reconnectionSeconds = 60;

        public DorvevikReceiverState state = DorvevikReceiverState.Disconnected;
        /// <summary>
        /// Milliseconds from writing the last reply to receiving the next Quotes message; set to 0
        /// on each connect attempt.
        /// </summary>
        public decimal ping = 0;
        public int waitseconds = 0;

        /// <summary>
        /// Notifies on the calling thread, which is the feed thread for every state but the
        /// Disconnected set by Start.
        /// </summary>
        void changeState(DorvevikReceiverState newState)
        {
            state = newState;

            if (eventReceiver != null)
            {
                eventReceiver.StateChanged(state);
            }
        }

        /// <summary>
        /// Takes effect at the next failure, because the value is read only when step 100 runs.
        /// </summary>
        public void SetTimeouts(int reconnectSeconds = 60)
        {
            reconnectionSeconds = reconnectSeconds;
        }

        /// <summary>
        /// Queued lines leave only in replies to Quotes messages, at most 100 per reply, and only
        /// once 60 seconds have passed since the queue was last emptied.
        /// </summary>
        public void AddLog(string str)
        {
            lock (logs)
            {
                logs.Enqueue(str);
            }
        }

        public void Start(IDorvevikEventReceiver receiver, string login, string password, string serverIp, int serverPort,
            bool forceCloseAll)
        {
            // Ends any running thread first, so two feed threads never share these fields.
            Stop();

            ping = 0;
            
            eventReceiver = receiver;
            this.login = login;
            this.password = password;
            this.serverIp = serverIp;
            this.serverPort = serverPort;
            this.forceCloseAll = forceCloseAll;
            
            // New events each run, because Stop disposes the previous pair.
            threadStop = new ManualResetEvent(false);
            threadStopped = new ManualResetEvent(false);
           
            changeState(DorvevikReceiverState.Disconnected);

            var thread = new Thread(threadProc);
            thread.Start();
        }

        /// <summary>
        /// Only signals: it neither closes the socket nor waits, so a thread blocked in a read runs
        /// on until data or an error arrives, and the events are disposed only by Stop.
        /// </summary>
        public void SetStopEvent()
        {
            if (threadStop != null)
            {
                threadStop.Set();
            }
        }

        /// <summary>
        /// Clears the fields and does nothing else when no thread was started.
        /// </summary>
        public void Stop()
        {
            if (threadStop != null)
            {
                threadStop.Set();
                // A read that waits on a silent server ends when its connection is closed.
                Close(connection);
                // Must not run on the feed thread, for example from a receiver callback, because
                // the thread would then wait for itself.
                threadStopped.WaitOne();
                threadStop.Dispose();
                threadStopped.Dispose();
            }

            threadStop = null;
            threadStopped = null;
        }

        /// <summary>
        /// Swallows any exception from Close and Dispose, including the one thrown when lmaxApi is
        /// still null, so callers can close in any state.
        /// </summary>
        private void Close(TcpClient lmaxApi)
        {
            try
            {
                lmaxApi.Close();
            }
            catch
            {
            }

            try
            {
                lmaxApi.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loops because a stream read may return fewer bytes than asked: a 4-byte header arriving
        /// as 1 and then 3 bytes takes two passes. A read of 0 means the peer closed.
        /// </summary>
        private void Read(NetworkStream stream, byte[] data, int size)
        {
            var from = 0;
            var need = size;

            while (need > 0)
            {
                var read = stream.Read(data, from, need);
                if (read <= 0)
                {
                    throw new System.IO.EndOfStreamException(string.Format("End of stream reached with {0} bytes left to read", need));
                }

                need -= read;
                from += read;
            }
        }

        /// <summary>
        /// Grows the buffer only as bytes arrive, doubling it and capping it at size. A 256-byte
        /// buffer and size 600 become 512 and then 600. The caller keeps the returned array, which
        /// can be longer than size from an earlier message.
        /// </summary>
        private byte[] ReadMessage(NetworkStream stream, byte[] data, int size)
        {
            var from = 0;

            while (from < size)
            {
                if (from == data.Length)
                {
                    // The product is taken in long so that doubling a very large array cannot
                    // overflow int.
                    Array.Resize(ref data, (int)Math.Min(size, data.Length * 2L));
                }

                // Asks for no more than size bytes, so the next message's bytes stay in the
                // stream.
                var read = stream.Read(data, from, Math.Min(size, data.Length) - from);
                if (read <= 0)
                {
                    throw new System.IO.EndOfStreamException(string.Format("End of stream reached with {0} bytes left to read", size - from));
                }

                from += read;
            }

            return data;
        }

        private void threadProc()
        {
            int step = 0;
            TcpClient lmaxApi = null;

            byte[] readHeader = new byte[4];
            // Reused for every message; ReadMessage grows it and it never shrinks.
            byte[] readData = new byte[256];
            int connectTimeout = 5 * 1000;

            var encoder = new v_encoder();
            var decoder = new v_decoder(null);
            // Time the last reply was written; the next Quotes message measures ping from it.
            var pingDateTime = DateTime.UtcNow;
            // Time the log queue was last fully drained.
            var logDateTime = DateTime.UtcNow;

            while (threadStop.WaitOne(0) == false)
            {
                if (step == 0)
                {
                    waitseconds = 0;
                    ping = 0;
                    changeState(DorvevikReceiverState.Connecting);

                    try
                    {
                        lmaxApi = new TcpClient();
                        connection = lmaxApi;
                        lmaxApi.NoDelay = true;
                        var result = lmaxApi.BeginConnect(serverIp, serverPort, null, null);

                        // BeginConnect has no timeout of its own, so this wait caps an attempt at
                        // 5 seconds; on timeout the step stays 0 and the loop retries at once,
                        // without the reconnect countdown.
                        if (result.AsyncWaitHandle.WaitOne(connectTimeout, true) == false)
                        {
                            Close(lmaxApi);
                            continue;
                        }

                        // Throws if the connection failed, which sends control to the catch with
                        // step 0 again.
                        lmaxApi.EndConnect(result);
                        step = 1;
                    }
                    catch
                    {
                        Close(lmaxApi);
                        step = 0;
                    }
                }
                else if (step < 100)
                {
                    try
                    {
                        // The header is read in BitConverter's machine byte order.
                        Read(lmaxApi.GetStream(), readHeader, 4);
                        var readSize = BitConverter.ToInt32(readHeader, 0);
                        if (readSize < 0)
                        {
                            throw new System.IO.InvalidDataException(string.Format("Invalid message size {0}", readSize));
                        }

                        readData = ReadMessage(lmaxApi.GetStream(), readData, readSize);

                        // Both are reset so each reply starts empty and decoding starts at the new
                        // message.
                        encoder.reset();
                        decoder.reset(readData);
                        var msgType = decoder.readInt();

                        if (msgType == (int)MsgToFeedType.Auth)
                        {
                            encoder.addInt((int)MsgFromFeedType.Auth);
                            encoder.addString(login);
                            encoder.addString(password);
                            if (forceCloseAll)
                            {
                                encoder.addInt(1);
                            }
                        }
                        else if (msgType == (int)MsgToFeedType.Quotes)
                        {
                            // The first Quotes message after a connect marks the link Connected;
                            // step 2 keeps later messages from doing it again.
                            if (step == 1)
                            {
                                changeState(DorvevikReceiverState.Connected);
                                Model.LogInfo("Connected");
                                step = 2;
                            }

                            var n = decoder.readInt();
                            for (var i = 0; i < n; i++)
                            {
                                var symbolID = decoder.readInt();
                                var bid = decoder.readDouble();
                                var ask = decoder.readDouble();
                                eventReceiver.QuoteReceived(symbolID, (decimal)bid, (decimal)ask);
                            }

                            ping = (decimal)(DateTime.UtcNow - pingDateTime).TotalMilliseconds;

                            // The reply defaults to Nothing and becomes Logs only when more than
                            // 60 seconds have passed and lines are waiting.
                            var msgFromFeedType = (int)MsgFromFeedType.Nothing;
                            if ((DateTime.UtcNow - logDateTime).TotalSeconds > 60)
                            {
                                lock (logs)
                                {
                                    if (logs.Count > 0) msgFromFeedType = (int)MsgFromFeedType.Logs;
                                }
                            }
                            encoder.addInt(msgFromFeedType);

                            if (msgFromFeedType == (int)MsgFromFeedType.Logs)
                            {
                                lock (logs)
                                {
                                    var list = new List<string>();
                                    // A backlog of 250 lines goes out as 100, 100 and 50 over
                                    // three replies, because logDateTime is refreshed only once
                                    // the queue is empty.
                                    for (var limit = 100; limit > 0 && logs.Count > 0; limit--)
                                    {
                                        list.Add(logs.Dequeue());
                                    }

                                    encoder.addInt(list.Count);
                                    foreach (var str in list)
                                    {
                                        encoder.addString(str);
                                    }

                                    if (logs.Count == 0)
                                    {
                                        logDateTime = DateTime.UtcNow;
                                    }
                                }
                            }
                        }
                        else if (msgType == (int)MsgToFeedType.ConnectionsLimitReached)
                        {
                            if (forceCloseAll)
                            {
                                Model.LogInfo("Connections closed");
                            }
                            else
                            {
                                Model.LogInfo("Connection already established from another source");
                            }
                            // Leaves the loop without a reply and without reconnecting; the thread
                            // then runs its shutdown code.
                            break;
                        }
                        else if (msgType == (int)MsgToFeedType.InvalidLogin)
                        {
                            Model.LogInfo("Invalid login");
                            break;
                        }
                        else if (msgType == (int)MsgToFeedType.QuotesList)
                        {
                            var symbols = new List<LMaxFeeder.Models.SymbolModel>();

                            var n = decoder.readInt();
                            for (var i = 0; i < n; i++)
                            {
                                var symbolName = decoder.readString();
                                var symbolID = decoder.readInt();
                                symbols.Add(new LMaxFeeder.Models.SymbolModel(true, symbolName, symbolID));
                            }

                            // The reply is written only after the QuotesList callback returns.
                            encoder.addInt((int)MsgFromFeedType.Nothing);
                            eventReceiver.QuotesList(symbols);
                        }

                        // The length prefix counts only the payload: N payload bytes go out as N+4
                        // bytes with header N. An unhandled message type gets a bare zero header.
                        encoder.output().InsertRange(0, BitConverter.GetBytes(encoder.output().Count));
                        var writeData = encoder.output().ToArray();
                        lmaxApi.GetStream().Write(writeData, 0, writeData.Length);
                        lmaxApi.GetStream().Flush();
                        pingDateTime = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        // A connection closed by Stop is no failure.
                        if (threadStop.WaitOne(0) == false)
                        {
                            Model.LogInfo("FATAL ERROR " + ex.Message);
                        }
                        Close(lmaxApi);
                        // Any read, decode or write error leads to the reconnect countdown.
                        step = 100;
                    }
                }
                else if (step == 100)
                {
                    step = 101;
                    waitseconds = reconnectionSeconds;
                    changeState(DorvevikReceiverState.Reconnecting);
                }
                else if (step == 101)
                {
                    // Each pass sleeps one second, so threadStop is checked between seconds and
                    // Stop waits about a second at most here.
                    if (waitseconds > 0)
                    {
                        Model.LogInfo("Reconnecting after " + waitseconds + " sec");
                        waitseconds--;
                        Thread.Sleep(TimeSpan.FromSeconds(1));
                    }
                    else
                    {
                        step = 0;
                        Model.LogInfo("Connecting");
                    }
                    
                    Model.UpdateView();
                }
            }

            // Reached after a stop or after a refused login.
            Close(lmaxApi);
            changeState(DorvevikReceiverState.Disconnected);
            // Taken before the stop is signalled, as a new Start may then replace it.
            var stoppedReceiver = eventReceiver;
            threadStopped.Set();
            // Runs after Stop is released, so it may overlap a following Start.
            stoppedReceiver.QuoteStop();
        }
    }
}

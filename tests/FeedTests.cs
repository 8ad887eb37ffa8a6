/*
 * Runs DorvevikReceiver end to end against the FeedServer program, started as a child process on
 * loopback, with FeedWindow collecting the receiver's callbacks. Each test writes a three-line
 * quotes file of two symbols, starts a receiver through start, and waits with SpinWait on window
 * counters, receiver state or log lines that the static Model.LogInfo hook captures. Tests end a
 * live feed with stop, which sets the stop event before calling Stop, and Dispose removes the
 * quotes file and the shared-memory files named after both symbols.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LMaxFeeder;
using LMaxFeeder.Models;
using PrisaNex;
using Xunit;

namespace LMaxFeeder.Tests
{
    /// <summary>
    /// Takes MainWindow's place, which WPF keeps from loading here: working symbols with a
    /// QuoteWriter each, and every quote through SyncWrite.
    /// </summary>
    class FeedWindow : IDorvevikEventReceiver
    {
        /// <summary>
        /// Filled by QuotesList with one entry per listed symbol, in list order, so tests can read
        /// them by index; index 0 is the first symbol the server listed.
        /// </summary>
        public readonly List<SymbolModel> WorkingSymbols = new List<SymbolModel>();
        /// <summary>
        /// Every quote as it arrived, including ids with no working symbol. It is guarded by the
        /// idToSymbol lock, so readers outside this class must take that lock or use QuoteCount.
        /// </summary>
        public readonly List<(int id, decimal bid, decimal ask)> Quotes = new List<(int, decimal, decimal)>();
        /// <summary>
        /// Set by QuoteStop and never reset, so a WaitOne after the feed has already ended returns
        /// at once.
        /// </summary>
        public readonly ManualResetEvent Stopped = new ManualResetEvent(false);
        /// <summary>
        /// Maps an instrument id to its working symbol. Its object is also the lock shared by
        /// QuoteReceived, QuotesList and QuoteCount, because callbacks and test reads can run on
        /// different threads.
        /// </summary>
        readonly Dictionary<int, SymbolModel> idToSymbol = new Dictionary<int, SymbolModel>();

        public void QuoteReceived(int instrumentId, decimal bid, decimal ask)
        {
            lock (idToSymbol)
            {
                // A quote for an id that has not been listed is still recorded in Quotes, but it
                // updates no symbol.
                if (idToSymbol.ContainsKey(instrumentId))
                    idToSymbol[instrumentId].SyncWrite(bid, ask);
                Quotes.Add((instrumentId, bid, ask));
            }
        }

        public void StateChanged(DorvevikReceiverState state)
        {
        }

        public void QuoteStop()
        {
            Stopped.Set();
        }

        public void QuotesList(List<SymbolModel> symbols)
        {
            lock (idToSymbol)
            {
                foreach (var s in symbols)
                {
                    // Each listed symbol is copied into a new enabled working symbol with its own
                    // QuoteWriter, so SyncWrite also passes its prices to that writer. A repeated
                    // id replaces the dictionary entry but adds a second item to WorkingSymbols.
                    var ws = new SymbolModel(true, s.Name, s.Id);
                    ws.Writer = new QuoteWriter(ws.Name);
                    WorkingSymbols.Add(ws);
                    idToSymbol[ws.Id] = ws;
                }
            }
        }

        public int QuoteCount
        {
            get { lock (idToSymbol) { return Quotes.Count; } }
        }
    }

    /// <summary>
    /// The FeedServer stand-in as its own process, on a free loopback port unless one is given.
    /// </summary>
    class FeedServerProcess : IDisposable
    {
        readonly Process process;
        readonly List<string> output = new List<string>();
        public readonly int Port;

        public FeedServerProcess(string quotesFile, int port = 0)
        {
            // Runs FeedServer.dll from the test output folder under dotnet, with the fixed login
            // trader and password pw. Standard output is redirected so the listening port can be
            // read from it.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "FeedServer.dll"), port.ToString(), "trader", "pw", quotesFile })
                start.ArgumentList.Add(arg);
            process = Process.Start(start);
            // The handler runs on a reader thread, so lines are added to output under its lock. A
            // null Data marks the end of the stream and is dropped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.BeginOutputReadLine();
            // The constructor fails the test if the server prints no listening line within 20
            // seconds.
            Assert.True(WaitOutput("Listening on 127.0.0.1:", 20000));
            lock (output)
                Port = int.Parse(output.First(l => l.StartsWith("Listening on")).Split(':')[1]);
        }

        /// <summary>
        /// Polls until any output line starts with the given text, or until the timeout passes. A
        /// timeout of 0 checks once and does not wait.
        /// </summary>
        public bool WaitOutput(string start, int msTimeout)
        {
            return SpinWait.SpinUntil(() => { lock (output) return output.Any(l => l.StartsWith(start)); }, msTimeout);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and WaitForExit returns only after the
            // process has gone, so later steps see the server as gone.
            process.Kill(true);
            process.WaitForExit();
        }
    }

    /// <summary>
    /// DisableParallelization also keeps this collection from running alongside any other
    /// collection.
    /// </summary>
    [CollectionDefinition("Feed", DisableParallelization = true)]
    public class FeedCollection
    {
    }

    /// <summary>
    /// The feed jobs, through DorvevikReceiver against the FeedServer stand-in. Model's callbacks
    /// are static, so these tests do not run in parallel.
    /// </summary>
    [Collection("Feed")]
    public class FeedTests : IDisposable
    {
        /// <summary>
        /// Filled by the Model.LogInfo hook set in the constructor. The lock guards it against
        /// writes from other threads.
        /// </summary>
        readonly List<string> log = new List<string>();
        readonly string quotesFile = Path.GetTempFileName();
        /// <summary>
        /// The process id in the names keeps the /dev/shm files of runs in different processes
        /// apart; process 4242, for example, gives T4242A and T4242B.
        /// </summary>
        readonly string symbolA = "T" + Environment.ProcessId + "A";
        readonly string symbolB = "T" + Environment.ProcessId + "B";

        public FeedTests()
        {
            Model.LogInfo = s => { lock (log) log.Add(s); };
            Model.UpdateView = () => { };
            // Symbol A appears twice, so the server cycles through ids 1, 2, 1, and A can end
            // holding either of its two prices.
            File.WriteAllLines(quotesFile, new[] { symbolA + ",1.1,1.2", symbolB + ",2.1,2.2", symbolA + ",1.3,1.4" });
        }

        public void Dispose()
        {
            File.Delete(quotesFile);
            // These are the mapping files the QuoteWriters leave, as the first test reads.
            // File.Delete does nothing for a missing file, so tests that made no mapping also pass
            // here.
            File.Delete("/dev/shm/newagefeeder_" + symbolA);
            File.Delete("/dev/shm/newagefeeder_" + symbolB);
        }

        bool logged(string start, int msTimeout = 10000)
        {
            // Matching is by prefix and covers every line logged since the log was last cleared,
            // including lines written before this call.
            return SpinWait.SpinUntil(() => { lock (log) return log.Any(l => l.StartsWith(start)); }, msTimeout);
        }

        /// <summary>
        /// reconnectSeconds goes to SetTimeouts; DroppedConnectionReconnects expects the same
        /// number to appear in its "Reconnecting after 2 sec" log line.
        /// </summary>
        static DorvevikReceiver start(FeedWindow window, FeedServerProcess server, string password = "pw", bool forceCloseAll = false, int reconnectSeconds = 10)
        {
            // As MainWindow.Start does: timeouts first, then the start.
            var receiver = new DorvevikReceiver();
            receiver.SetTimeouts(reconnectSeconds);
            receiver.Start(window, "trader", password, "127.0.0.1", server.Port, forceCloseAll);
            return receiver;
        }

        static void stop(DorvevikReceiver receiver)
        {
            // Sets the stop event first, then calls Stop. Receivers whose window has already seen
            // QuoteStop are ended with Stop alone in the tests below.
            receiver.SetStopEvent();
            receiver.Stop();
        }

        [Fact]
        public void QuotesReachSymbolsAndSharedMemory()
        {
            using var server = new FeedServerProcess(quotesFile);
            var window = new FeedWindow();
            var receiver = start(window, server);

            // Four quotes means the three-line loop on the server has wrapped at least once.
            Assert.True(SpinWait.SpinUntil(() => window.QuoteCount >= 4, 10000));
            Assert.Equal(DorvevikReceiverState.Connected, receiver.state);
            Assert.True(logged("Connected"));
            // Ids follow the order of first appearance in the file: A is 1 and B is 2.
            Assert.Equal(new[] { (symbolA, 1), (symbolB, 2) }, window.WorkingSymbols.Select(s => (s.Name, s.Id)));
            stop(receiver);
            Assert.Equal(DorvevikReceiverState.Disconnected, receiver.state);
            // QuoteStop must arrive after the stop for the window's event to be set.
            Assert.True(window.Stopped.WaitOne(5000));

            var fileQuotes = new[] { (1, 1.1m, 1.2m), (2, 2.1m, 2.2m), (1, 1.3m, 1.4m) };
            // Each received quote must be one of the file's three; neither their order nor their
            // count is checked.
            Assert.All(window.Quotes, q => Assert.Contains(q, fileQuotes));

            var a = window.WorkingSymbols[0];
            a.SyncRead(out decimal bid, out decimal ask);
            // The symbol's last prices, read under its lock, must be one of A's two quotes from
            // the file.
            Assert.Contains((1, bid, ask), fileQuotes);
            string mapping = "/dev/shm/newagefeeder_" + symbolA;
            var bytes = File.ReadAllBytes(mapping);
            // The mapping is 24 bytes long, with bid as a double at offset 0 and ask at offset 8;
            // the last 8 bytes are not checked.
            Assert.Equal(24, bytes.Length);
            Assert.Equal((double)bid, BitConverter.ToDouble(bytes, 0));
            Assert.Equal((double)ask, BitConverter.ToDouble(bytes, 8));

            // As MainWindow.Stop does: once the writer is closed, prices no longer reach the mapping.
            a.Writer.Close();
            // After Close, SyncWrite still sets Bid and Ask, but the file bytes must stay exactly
            // as they were.
            a.SyncWrite(9, 9);
            Assert.Equal(bytes, File.ReadAllBytes(mapping));
        }

        [Fact]
        public void StopEndsTheFeedWhileTheServerIsSilent()
        {
            // A bare listener on a free port plays a server that never sends quotes. SetTimeouts
            // is not called for this receiver.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var window = new FeedWindow();
            var receiver = new DorvevikReceiver();
            receiver.Start(window, "trader", "pw", "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false);
            using var silent = listener.AcceptTcpClient();
            listener.Stop();
            // The server asks for the login, takes the answer, then says nothing more.
            var stream = silent.GetStream();
            // The frame is a 4-byte length, here 4, followed by the Auth type as a 4-byte int,
            // both in the byte order BitConverter gives on this machine, as FeedServer's Write
            // frames its messages.
            stream.Write(BitConverter.GetBytes(4));
            stream.Write(BitConverter.GetBytes((int)MsgToFeedType.Auth));
            // Reads only the 4-byte length of the receiver's answer and leaves its body unread.
            stream.ReadExactly(new byte[4]);
            // The pause lets the receiver reach its wait for the next message before the stop is
            // requested.
            Thread.Sleep(300);

            // Stop runs on its own thread, so a Stop that hangs on the blocked read fails the
            // five-second Join instead of hanging the test.
            var stopper = new Thread(() => stop(receiver));
            stopper.Start();
            Assert.True(stopper.Join(5000));
            Assert.True(window.Stopped.WaitOne(5000));
            Assert.Equal(DorvevikReceiverState.Disconnected, receiver.state);
            // A timeout of 0 checks the log once: stopping during the silent wait must not be
            // logged as a fatal error.
            Assert.False(logged("FATAL ERROR", 0));
        }

        [Fact]
        public void InvalidLoginStopsTheFeed()
        {
            using var server = new FeedServerProcess(quotesFile);
            var window = new FeedWindow();
            // With the wrong password the server answers InvalidLogin, and the feed is expected to
            // end with an "Invalid login" log line.
            var receiver = start(window, server, "wrong");

            Assert.True(window.Stopped.WaitOne(10000));
            Assert.True(logged("Invalid login"));
            Assert.Equal(DorvevikReceiverState.Disconnected, receiver.state);
            // Stop alone is enough here, because the feed has already ended.
            receiver.Stop();
        }

        [Fact]
        public void SecondLoginIsRefusedAndCloseAllDropsTheFirst()
        {
            using var server = new FeedServerProcess(quotesFile);
            var first = new FeedWindow();
            var firstReceiver = start(first, server);
            Assert.True(SpinWait.SpinUntil(() => firstReceiver.state == DorvevikReceiverState.Connected, 10000));

            var second = new FeedWindow();
            // The server allows one open connection, so this second normal login is refused with
            // ConnectionsLimitReached while the first feed stays connected.
            var secondReceiver = start(second, server);
            Assert.True(second.Stopped.WaitOne(10000));
            Assert.True(logged("Connection already established from another source"));
            Assert.Equal(DorvevikReceiverState.Connected, firstReceiver.state);

            var third = new FeedWindow();
            // forceCloseAll makes the server close every open connection and still refuse this
            // login, so the third feed ends as well.
            var thirdReceiver = start(third, server, forceCloseAll: true);
            Assert.True(third.Stopped.WaitOne(10000));
            Assert.True(logged("Connections closed"));
            // The first receiver, having lost its connection, is expected to move to Reconnecting
            // and log a fatal error.
            Assert.True(SpinWait.SpinUntil(() => firstReceiver.state == DorvevikReceiverState.Reconnecting, 10000));
            Assert.True(logged("FATAL ERROR"));

            stop(firstReceiver);
            secondReceiver.Stop();
            thirdReceiver.Stop();
        }

        [Fact]
        public void DroppedConnectionReconnects()
        {
            // This server is not in a using block, because it is disposed midway through the test
            // to drop the connection.
            var server = new FeedServerProcess(quotesFile);
            int port = server.Port;
            var window = new FeedWindow();
            // A 2-second reconnect delay keeps the wait for the new connection within the
            // 15-second limit below.
            var receiver = start(window, server, reconnectSeconds: 2);
            Assert.True(SpinWait.SpinUntil(() => receiver.state == DorvevikReceiverState.Connected, 10000));

            server.Dispose();
            Assert.True(SpinWait.SpinUntil(() => receiver.state == DorvevikReceiverState.Reconnecting, 10000));
            Assert.True(logged("Reconnecting after 2 sec"));
            // Clearing the log means the checks below see only lines written after the drop.
            lock (log) log.Clear();

            // The new server takes the same port, so the receiver can reconnect to the address it
            // was started with.
            using var again = new FeedServerProcess(quotesFile, port);
            Assert.True(logged("Connecting"));
            Assert.True(logged("Connected", 15000));
            Assert.Equal(DorvevikReceiverState.Connected, receiver.state);
            stop(receiver);
        }

        [Fact]
        public void QueuedLogLinesReachTheServerAfterAMinute()
        {
            using var server = new FeedServerProcess(quotesFile);
            var window = new FeedWindow();
            var receiver = start(window, server);
            receiver.AddLog("first line");
            receiver.AddLog("second line");

            // Waits up to 75 seconds for the second line, then checks the first line once with
            // timeout 0, so both lines must have reached the server's output by then.
            Assert.True(server.WaitOutput("Log: second line", 75000));
            Assert.True(server.WaitOutput("Log: first line", 0));
            stop(receiver);
        }
    }
}

/*
 * Exercises the Telvovo named-pipe classes and both of its package formats. PipeMessageServer and
 * PipeMessageClient are tested as request and answer, and PipeStreamServer, with a four-byte
 * buffer, as a sink for client writes. NVEncoder and NVDecoder are tested as values looked up by
 * name, and VEncoder and VDecoder as values read back in write order. Each pipe test takes a fresh
 * name and stops its servers in finally.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Telvovo.IO;
using Telvovo.Utils;
using Xunit;

namespace LMaxFeeder.Tests
{
    public class TelvovoTests
    {
        static string uniquePipeName()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each test gets a pipe name of
            // its own.
            return "telvovo_test_" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void MessagePipeAnswersEachRequestAndRefusesASecondServer()
        {
            string name = uniquePipeName();
            // The handler receives, as param, the last constructor argument, "echo:", and fills
            // the response, so each answer is that prefix followed by the request text.
            var server = new PipeMessageServer(name, (source, param, request, response) =>
            {
                response.AddRange(Encoding.UTF8.GetBytes((string)param + Encoding.UTF8.GetString(request)));
            }, "echo:");
            try
            {
                Assert.True(server.WaitCreate(5000));
                // A second server on a name that is already taken is expected never to be created.
                var second = new PipeMessageServer(name, null);
                Assert.False(second.WaitCreate(5000));

                // "." is the local machine. Each Send waits up to 5 seconds and leaves the answer
                // in Response.
                var client = new PipeMessageClient(".", name);
                Assert.True(client.Send(Encoding.UTF8.GetBytes("one"), 5000));
                Assert.Equal("echo:one", Encoding.UTF8.GetString(client.Response));
                Assert.True(client.Send(Encoding.UTF8.GetBytes("two"), 5000));
                Assert.Equal("echo:two", Encoding.UTF8.GetString(client.Response));

                // A request and an answer longer than one read returns still arrive whole.
                string large = new string('x', 1 << 20);
                Assert.True(client.Send(Encoding.UTF8.GetBytes(large), 5000));
                Assert.Equal("echo:" + large, Encoding.UTF8.GetString(client.Response));

                // A server that drops the pipe while the request is written gives a failed send.
                string dropName = uniquePipeName();
                new Thread(() =>
                {
                    // This server accepts one connection, then disposes the pipe without reading
                    // anything.
                    using (var pipe = new NamedPipeServerStream(dropName))
                        pipe.WaitForConnection();
                }).Start();
                // The client writes a megabyte to a pipe whose far end has closed, so Send is
                // expected to return false rather than throw.
                Assert.False(new PipeMessageClient(".", dropName).Send(Encoding.UTF8.GetBytes(large), 5000));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void StreamPipeDeliversEachSendToTheServer()
        {
            string name = uniquePipeName();
            var received = new List<byte[]>();
            // The client is made first: it keeps trying until the server is there.
            var client = new PipeStreamClient(".", name);
            // The sleep makes the client's first connection attempts fail, because no server
            // exists yet.
            Thread.Sleep(800);
            // The 4 is the read buffer size, so each 4-byte send fills exactly one buffer.
            var server = new PipeStreamServer(4, name, (source, param, data) =>
            {
                lock (received) { received.Add(data.ToArray()); }
            });
            try
            {
                Assert.True(client.WaitConnect(5000));
                Assert.True(client.Send(new byte[] { 1, 2, 3, 4 }));
                // WaitCanSend is awaited after each send, so the second send goes only after the
                // first has gone.
                Assert.True(client.WaitCanSend(5000));
                Assert.True(client.Send(new byte[] { 5, 6, 7, 8 }));
                Assert.True(client.WaitCanSend(5000));

                SpinWait.SpinUntil(() => { lock (received) { return received.Count >= 2; } }, 5000);
                lock (received)
                {
                    Assert.Equal(new byte[] { 1, 2, 3, 4 }, received[0]);
                    Assert.Equal(new byte[] { 5, 6, 7, 8 }, received[1]);
                }

                // Once the server is gone, a send ends the client instead of the process.
                server.Stop();
                // The first send after the server stops is still accepted; the client is then
                // expected to end, and a later send to fail.
                Assert.True(client.Send(new byte[] { 9, 9, 9, 9 }));
                Assert.True(client.Wait(5000));
                Assert.False(client.Send(new byte[] { 9, 9, 9, 9 }));
            }
            finally
            {
                server.Stop();
                client.Stop();
            }
        }

        [Fact]
        public void StreamPipeServesClientsInTurnAndStopsReadingWhenOneEnds()
        {
            string name = uniquePipeName();
            var received = new List<byte[]>();
            var server = new PipeStreamServer(4, name, (source, param, data) =>
            {
                lock (received) { received.Add(data.ToArray()); }
            });
            try
            {
                // The last record is shorter than the buffer: only its own byte is handed on.
                foreach (var record in new[] { new byte[] { 1, 2, 3, 4 }, new byte[] { 5, 6, 7, 8 }, new byte[] { 9 } })
                {
                    // Each record comes over its own connection, which closes after the write, so
                    // the server must accept clients one after another.
                    using (var client = new NamedPipeClientStream(".", name, PipeDirection.InOut))
                    {
                        client.Connect(5000);
                        client.Write(record, 0, record.Length);
                    }
                    // Waits until the last record received equals the one just sent before the
                    // next client connects.
                    SpinWait.SpinUntil(() => { lock (received) { return received.Count > 0 && received[received.Count - 1].SequenceEqual(record); } }, 5000);
                }
                // The pause gives any extra callback time to show, so the count of 3 means no
                // record came twice and no empty read was handed on.
                Thread.Sleep(500);
                lock (received)
                {
                    Assert.Equal(3, received.Count);
                    Assert.Equal(new byte[] { 1, 2, 3, 4 }, received[0]);
                    Assert.Equal(new byte[] { 5, 6, 7, 8 }, received[1]);
                    Assert.Equal(new byte[] { 9 }, received[2]);
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void NameValuePackageReadsBackByNameInAnyOrder()
        {
            // Values are written under names and read back in a different order; a name that is
            // missing gives null for a string and 0 for an int.
            var package = NVEncoder.Create("s", "Grüße")
                .Add("i", -5)
                .Add("u", 4000000000u)
                .Add("l", -9000000000L)
                .Add("ul", 18000000000000000000UL)
                .Add("d", 2.5)
                .Add("b", (byte)7)
                .Add("a", new byte[] { 9, 8 })
                .ToPackage();

            var d = new NVDecoder(package);
            Assert.Equal(new byte[] { 9, 8 }, d.ReadData("a"));
            Assert.Equal((byte)7, d.ReadByte("b"));
            Assert.Equal(2.5, d.ReadDouble("d"));
            Assert.Equal(-5, d.ReadInt("i"));
            Assert.Equal("Grüße", d.ReadString("s"));
            Assert.Equal(18000000000000000000UL, d.ReadUInt64("ul"));
            Assert.Equal(-9000000000L, d.ReadInt64("l"));
            Assert.Equal(4000000000u, d.ReadUInt("u"));
            Assert.Null(d.ReadString("missing"));
            Assert.Equal(0, d.ReadInt("missing"));
        }

        [Fact]
        public void ValuePackageReadsBackInOrder()
        {
            var package = new VEncoder()
                .Add("Grüße")
                .Add(-5)
                .Add(4000000000u)
                .Add(-9000000000L)
                .Add(18000000000000000000UL)
                .Add(2.5)
                .Add((byte)7)
                .Add((byte[])null)
                .Add(new byte[] { 9, 8 })
                .ToArray();

            var d = new VDecoder(package);
            Assert.Equal("Grüße", d.ReadString());
            Assert.Equal(-5, d.ReadInt());
            Assert.Equal(4000000000u, d.ReadUInt());
            Assert.Equal(-9000000000L, d.ReadInt64());
            Assert.Equal(18000000000000000000UL, d.ReadUInt64());
            Assert.Equal(2.5, d.ReadDouble());
            Assert.Equal((byte)7, d.ReadByte());
            Assert.Empty(d.ReadData());
            Assert.Equal(new byte[] { 9, 8 }, d.ReadData());
        }
    }
}

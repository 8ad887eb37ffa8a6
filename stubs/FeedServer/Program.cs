// Stand-in for the feed server that DorvevikReceiver connects to: it speaks the server's side of
// the protocol on 127.0.0.1 for one login, from a file of quotes. Not the real server.
//
// dotnet run --project stubs/FeedServer -- <port> <login> <password> <quotes file>
// The quotes file has lines SYMBOL,bid,ask; symbols get ids 1, 2, ... in order of first
// appearance. Port 0 takes a free port; the first line printed names the one taken.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LMaxFeeder;
using PrisaNex;

namespace FeedServer
{
    class Program
    {
        static string login;
        static string password;
        static readonly List<string> symbols = new List<string>();
        static readonly List<(int id, double bid, double ask)> quotes = new List<(int, double, double)>();
        static readonly List<TcpClient> open = new List<TcpClient>();

        static void Main(string[] args)
        {
            login = args[1];
            password = args[2];
            foreach (var line in File.ReadAllLines(args[3]))
            {
                var parts = line.Split(',');
                if (parts.Length != 3)
                    continue;
                if (!symbols.Contains(parts[0]))
                    symbols.Add(parts[0]);
                quotes.Add((symbols.IndexOf(parts[0]) + 1,
                    double.Parse(parts[1], CultureInfo.InvariantCulture),
                    double.Parse(parts[2], CultureInfo.InvariantCulture)));
            }

            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        static void Serve(TcpClient client)
        {
            Console.WriteLine("Connection from " + client.Client.RemoteEndPoint);
            var stream = client.GetStream();
            try
            {
                var message = new v_encoder();
                message.addInt((int)MsgToFeedType.Auth);
                var answer = Exchange(stream, message);
                answer.readInt();
                var user = answer.readString();
                var pass = answer.readString();
                var closeAll = answer.readInt() == 1;

                if (user != login || pass != password)
                {
                    Console.WriteLine("Refused " + user + ": invalid login");
                    Send(stream, MsgToFeedType.InvalidLogin);
                    return;
                }

                bool refused;
                lock (open)
                {
                    refused = closeAll || open.Count > 0;
                    if (closeAll)
                    {
                        foreach (var other in open)
                            other.Close();
                        open.Clear();
                    }
                    else if (!refused)
                        open.Add(client);
                }
                if (refused)
                {
                    Console.WriteLine(closeAll ? "Closed all connections of " + user : "Refused " + user + ": already connected");
                    Send(stream, MsgToFeedType.ConnectionsLimitReached);
                    return;
                }

                message.reset();
                message.addInt((int)MsgToFeedType.QuotesList);
                message.addInt(symbols.Count);
                for (int i = 0; i < symbols.Count; i++)
                {
                    message.addString(symbols[i]);
                    message.addInt(i + 1);
                }
                Exchange(stream, message);

                for (int next = 0; ; next = (next + 1) % quotes.Count)
                {
                    message.reset();
                    message.addInt((int)MsgToFeedType.Quotes);
                    message.addInt(1);
                    message.addInt(quotes[next].id);
                    message.addDouble(quotes[next].bid);
                    message.addDouble(quotes[next].ask);
                    answer = Exchange(stream, message);
                    if (answer.readInt() == (int)MsgFromFeedType.Logs)
                    {
                        for (int n = answer.readInt(); n > 0; n--)
                            Console.WriteLine("Log: " + answer.readString());
                    }
                    Thread.Sleep(100);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection ended: " + ex.Message);
            }
            finally
            {
                lock (open) { open.Remove(client); }
                client.Close();
            }
        }

        static void Send(NetworkStream stream, MsgToFeedType type)
        {
            var message = new v_encoder();
            message.addInt((int)type);
            Write(stream, message);
        }

        static void Write(NetworkStream stream, v_encoder message)
        {
            var data = message.output().ToArray();
            stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Sends the message and reads the receiver's answer.
        /// </summary>
        static v_decoder Exchange(NetworkStream stream, v_encoder message)
        {
            Write(stream, message);
            var header = ReadExactly(stream, 4);
            return new v_decoder(ReadExactly(stream, BitConverter.ToInt32(header, 0)));
        }

        static byte[] ReadExactly(NetworkStream stream, int size)
        {
            var data = new byte[size];
            stream.ReadExactly(data, 0, size);
            return data;
        }
    }
}

// A stand-in for the Holo Central service, a game's server that cannot be had here. It listens on
// 127.0.0.1:27010, registers hotels with a fresh random challenge, then polls each accepted
// hotel's UDP port at once and every minute, and prints what the hotel answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Holo_Central_Server
{
    class Program
    {
        private const string StandardTable = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        private const string HoloTable = "zyxwvutsrqpZYXWVUTSRQPONMLK9876543210JIHGFEDCBAonmlk/+jihgfedcba";
        private static HashSet<int> PolledPorts = new HashSet<int>();

        // Standard Base64 with its characters mapped onto the service's table and '@' for '='.
        private static string Encode(string Text)
        {
            return new string(Convert.ToBase64String(Encoding.UTF8.GetBytes(Text))
                .Select(c => c == '=' ? '@' : HoloTable[StandardTable.IndexOf(c)]).ToArray());
        }
        private static string Decode(string Text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(new string(Text
                .Select(c => c == '@' ? '=' : StandardTable[HoloTable.IndexOf(c)]).ToArray())));
        }

        public static void Main(string[] args)
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 27010);
            Listener.Start();
            Console.WriteLine("Holo Central stand-in listening on 127.0.0.1:27010.");
            while (true)
            {
                TcpClient Client = Listener.AcceptTcpClient();
                new Thread(() => Register(Client)).Start();
            }
        }

        private static string ReadText(NetworkStream Stream, int Length)
        {
            byte[] Text = new byte[Length];
            Stream.ReadExactly(Text);
            return Encoding.Latin1.GetString(Text);
        }

        // [1, 48] in; [1, length, encoded challenge] out; [2, 48, port length, encoded port, proof
        // length, encoded proof] in; [2, 1] out when the proof is "S" + challenge + "E", else [2, 2].
        private static void Register(TcpClient Client)
        {
            int Port;
            using (Client)
            {
                NetworkStream Stream = Client.GetStream();
                if (ReadText(Stream, 2) != "\u0001" + "0")
                    return;
                string Challenge = new string(Enumerable.Range(0, Random.Shared.Next(4, 13))
                    .Select(i => (char)Random.Shared.Next('a', 'z' + 1)).ToArray());
                string Encoded = Encode(Challenge);
                Stream.Write(new byte[] { 1, (byte)Encoded.Length }.Concat(Encoding.Latin1.GetBytes(Encoded)).ToArray());
                string Head = ReadText(Stream, 3);
                Port = int.Parse(Decode(ReadText(Stream, Head[2])));
                bool Accepted = Decode(ReadText(Stream, Stream.ReadByte())) == "S" + Challenge + "E";
                Stream.Write(new byte[] { 2, (byte)(Accepted ? 1 : 2) });
                Console.WriteLine("Hotel on UDP port " + Port + (Accepted ? " registered." : " refused: wrong proof."));
                if (!Accepted)
                    return;
                lock (PolledPorts)
                {
                    if (!PolledPorts.Add(Port))
                    {
                        Console.WriteLine("Hotel on UDP port " + Port + " registered again (its watchdog).");
                        return;
                    }
                }
                // The hotel closes the link and then starts its UDP listener.
                while (Stream.ReadByte() >= 0) { }
            }
            Thread.Sleep(1000);
            Poll(Port);
        }

        private static void Poll(int Port)
        {
            UdpClient Udp = new UdpClient();
            Udp.Connect(IPAddress.Loopback, Port);
            Udp.Client.ReceiveTimeout = 5000;
            while (true)
            {
                try
                {
                    Ask(Udp, 2);
                    Console.WriteLine("Hotel on UDP port " + Port + " answered the keep-alive.");
                    byte[] Stats = Ask(Udp, 1);
                    int Name = Stats[1], Emulator = Stats[Name + 4];
                    Console.WriteLine("Hotel name: " + Encoding.Latin1.GetString(Stats, 2, Name) +
                                      ", online users: " + Stats[Name + 2] + ", release: " + Stats[Name + 3] +
                                      ", emulator: " + Encoding.Latin1.GetString(Stats, Name + 5, Emulator));
                    byte[] Url = Ask(Udp, 3);
                    Console.WriteLine("Hotel URL: " + Encoding.Latin1.GetString(Url, 2, Url[1]));
                }
                catch (SocketException e)
                {
                    Console.WriteLine("Hotel on UDP port " + Port + " did not answer: " + e.Message);
                }
                Thread.Sleep(60000);
            }
        }

        private static byte[] Ask(UdpClient Udp, byte Query)
        {
            IPEndPoint From = null;
            Udp.Send(new byte[] { Query, (byte)'1' }, 2);
            return Udp.Receive(ref From);
        }
    }
}

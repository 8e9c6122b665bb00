/*
 * Registers this server with Holo Central over TCP, then answers stats queries over UDP and
 * registers again when those queries stop. The constructor fills the shared Base64 tables and
 * connects to port 27010. OnConnect sends a hello, and OnRecieve answers the server's challenge
 * with the encoded UDP port. On an accepted status, OnRecieve closes the TCP link and, the first
 * time only, starts two threads. SocketUdpListener answers name, keepalive and URL queries and
 * stamps LastKeepAlive, which KeepAliveinMaster polls to reconnect through OnConnect2 and
 * OnRecieve2. Both handshakes share the clientSocket and buffer fields, and each new handshake
 * replaces them.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;

namespace Holo_Central
{
    public class HoloCentral
    {
        private Socket clientSocket;
        /// <summary>
        /// Receive buffer for the TCP handshake. Each step allocates a new one: 100 bytes for the
        /// challenge and 10 for the status reply.
        /// </summary>
        private byte[] buffer;
        private string EmulatorName;
        private int Release;
        private string HoloName;
        private string Url;
        private string Languages;
        private int PortListen;
        /// <summary>
        /// Environment.TickCount in milliseconds at the last UDP keepalive query. It starts at 0,
        /// so KeepAliveinMaster measures from zero until a keepalive arrives.
        /// </summary>
        private int LastKeepAlive;
        /// <summary>
        /// Cleared at the first accepted status, so the keepalive and UDP threads are started once
        /// even though reconnects also end in OnRecieve.
        /// </summary>
        private bool FirstConnect = true;
        /// <summary>
        /// Set through UpdateOnlineUsers and read by the UDP thread when it builds a stats reply.
        /// </summary>
        int OnlineUsers;
        // The Holo Central host; HOLO_CENTRAL_HOST points it elsewhere, such as this machine.
        private static readonly string CentralHost = Environment.GetEnvironmentVariable("HOLO_CENTRAL_HOST") ?? "central.example";
        public HoloCentral(string EmulatorName, int Release, string HoloName, string Url, string Languages, int PortListen)
        {
            try
            {
                Console.WriteLine("Running Holo Central...");

                this.EmulatorName = EmulatorName;
                this.Release = Release;
                this.HoloName = HoloName;
                this.Url = Url;
                this.Languages = Languages;
                this.PortListen = PortListen;

                OnlineUsers = 0;

                // The tables are static and both EncodeBase64 and DecodeBase64 depend on them, so
                // they must be filled before the handshake can decode anything.
                BuildBase64Tables();

                //Conectando directiva HOLO
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Uses the first address DNS returns and connects asynchronously; OnConnect
                // continues. Exceptions raised before the connect starts, such as DNS failures,
                // are only printed by the catch below.
                clientSocket.BeginConnect(new IPEndPoint(Dns.GetHostAddresses(CentralHost)[0], 27010), new AsyncCallback(OnConnect), null);          
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Maps a 6-bit value (0 to 63) to its alphabet character.
        /// </summary>
        static char[] charTable = new char[64];
        /// <summary>
        /// Maps a character code below 128 back to its 6-bit value; characters outside the alphabet
        /// keep the default 0.
        /// </summary>
        static byte[] byteTable = new byte[128];
        private static string EncodeBase64(string TextoPlano)
        {
            byte[] TextoPlanoBytes = Encoding.UTF8.GetBytes(TextoPlano);
            return new string(StringToBase64(TextoPlanoBytes, TextoPlanoBytes.Length));
        }
        /// <summary>
        /// StringFromBase64 returns null when the length is not a multiple of 4.
        /// </summary>
        private static string DecodeBase64(string TextoCodificado)
        {
            char[] CharCode = TextoCodificado.ToCharArray();
            return new string(Encoding.UTF8.GetChars(StringFromBase64(CharCode, CharCode.Length)));
        }
        /// <summary>
        /// Fills charTable from index 63 downward. Lowercase letters a to j get 63 to 54; at k, '+'
        /// and '/' take 53 and 52; k to o get 51 to 47. At p, the uppercase letters A to J take 46
        /// to 37, the digits 0 to 9 take 36 to 27, and K to Z take 26 to 11. Finally p to z get 10
        /// to 0, which fills exactly 64 slots.
        /// </summary>
        private static void BuildBase64Tables()
        {
            int TableIndex = 63;
            for (char Letter = 'a'; Letter <= 'z'; Letter++)
            {
                if (Letter == 'k') { charTable[TableIndex--] = '+'; charTable[TableIndex--] = '/'; }
                if (Letter == 'p')
                {
                    for (char UpperLetter = 'A'; UpperLetter <= 'Z'; UpperLetter++)
                    {
                        if (UpperLetter == 'K')
                        {
                            for (char Digit = '0'; Digit <= '9'; Digit++) { charTable[TableIndex--] = Digit; }
                        }
                        charTable[TableIndex--] = UpperLetter;
                    }
                }
                charTable[TableIndex--] = Letter;
            }
           
            for (int i = 0; i < charTable.Length; i++) { byteTable[charTable[i]] = (byte)i; }
        }
        /// <summary>
        /// Packs each 3 input bytes into four 6-bit values looked up in charTable. A missing second
        /// or third byte is read as 0.
        /// </summary>
        private static char[] StringToBase64(byte[] flujo, int longitud)
        {
            int contador = 0, p = 0;
            // Output length rounds up to whole groups of four. For example, 4 or 5 bytes give 8
            // characters.
            char[] x = new char[(longitud + 2) / 3 * 4];
            // Count of significant characters. For 4 bytes it is (16+2)/3 = 6, so the last two of
            // the 8 characters become '@'; for 5 bytes it is 7, leaving one '@'.
            int posfinal = (longitud * 4 + 2) / 3;
            while (contador < longitud)
            {
                int byte1 = flujo[contador++] & 0xff;
                int byte2 = contador < longitud ? flujo[contador++] & 0xff : 0;
                int byte3 = contador < longitud ? flujo[contador++] & 0xff : 0;
                int result1 = byte1 >> 2;
                int result2 = ((byte1 & 0x3) << 4) | (byte2 >> 4);
                int result3 = ((byte2 & 0xf) << 2) | (byte3 >> 6);
                int result4 = byte3 & 0x3f;
                x[p++] = charTable[result1];
                x[p++] = charTable[result2];
                x[p] = p < posfinal ? charTable[result3] : '@';
                p++;
                x[p] = p < posfinal ? charTable[result4] : '@';
                p++;
            }
            return x;
        }
        /// <summary>
        /// Reverses StringToBase64 through byteTable, turning every 4 characters into up to 3
        /// bytes.
        /// </summary>
        private static byte[] StringFromBase64(char[] flujo, int longitud)
        {
            int contador = 0;
            if ((longitud % 4) != 0) { return null; }
            // Strips the '@' padding; the remaining count fixes the output size. For example,
            // "abc@" gives longitud 3 and posfinal 9/4 = 2 bytes.
            while (longitud > 0 && flujo[longitud - 1] == '@') { longitud--; }
           
            int p = 0,
                posfinal = (longitud * 3) / 4;
            byte[] x = new byte[posfinal];
            while (contador < longitud)
            {
                char x1 = flujo[contador++];
                char x2 = flujo[contador++];
                char x3 = contador >= longitud ? 'A' : flujo[contador++];
                char x4 = contador >= longitud ? 'A' : flujo[contador++];
                // A character above 127 would index past byteTable, so decoding stops and returns
                // the bytes written so far.
                if (x1 > 127 || x2 > 127 || x3 > 127 || x4 > 127) { return x; }
                int byte1 = byteTable[x1], byte2 = byteTable[x2], byte3 = byteTable[x3], byte4 = byteTable[x4];             
                if (byte1 < 0 || byte2 < 0 || byte3 < 0 || byte4 < 0) { return x; }
               
                int result1 = (byte1 << 2) | (byte2 >> 4),
                    result2 = ((byte2 & 15) << 4) | (byte3 >> 2),
                    result3 = ((byte3 & 3) << 6) | byte4;
                x[p++] = (byte)result1;
                // These checks keep the last group from writing past the trimmed length.
                if (p < posfinal) { x[p++] = (byte)result2; }
                if (p < posfinal) { x[p++] = (byte)result3; }
            }
            return x;
        }
        /// <summary>
        /// The value is sent to UDP stats queries as a single byte, so counts above 255 leave those
        /// queries unanswered.
        /// </summary>
        public void UpdateOnlineUsers(int OnlineUsers)
        {
            this.OnlineUsers = OnlineUsers;
        }
        private void OnConnect(IAsyncResult result)
        {
            try
            {
                clientSocket.EndConnect(result);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return;
            }

            if (clientSocket.Connected)
            {
                // Opening packet of the handshake: bytes 1 and 48.
                byte[] Packet = new byte[2];
                Packet[0] = 1;
                Packet[1] = 48;

                clientSocket.Send(Packet);
                buffer = new byte[100];

                clientSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(OnRecieve), null);
            }
        }
        /// <summary>
        /// Handles one TCP reply. Type 1 carries an encoded challenge. Type 2 carries a status
        /// byte: 1 or 3 means accepted, and any other value ends the handshake.
        /// </summary>
        private void OnRecieve(IAsyncResult result)
        {
            try
            {
                int count = clientSocket.EndReceive(result);
                if (buffer[0] == 1)
                {
                    int length = buffer[1];
                    // The whole message must arrive in a single receive. Otherwise nothing is sent
                    // and no further receive is posted, so the handshake stops here.
                    if (count == length + 2)
                    {
                        string output = DecodeBase64(Encoding.UTF8.GetString(buffer, 2, length));
                        // The decoded challenge is wrapped between "S" and "E" and then encoded
                        // again as the answer.
                        output = EncodeBase64("S" + output + "E");

                        string PortListenOutput = EncodeBase64(PortListen.ToString());

                        // Layout is 2, 48, port length, port text, answer length, answer text. For
                        // port 30000, "30000" encodes to 8 characters, so the packet holds 4 + 8 +
                        // the answer length bytes. Convert.ToByte throws if either length exceeds
                        // 255.
                        byte[] Packet = new byte[4 + output.Length + PortListenOutput.Length];
                        Packet[0] = 2; Packet[1] = 48;

                        Packet[2] = Convert.ToByte(PortListenOutput.Length);
                        int offset = 3;
                        for (int i = 0; i < PortListenOutput.Length; i++)
                        {
                            Packet[offset++] = Convert.ToByte(PortListenOutput[i]);
                        }                        
                        Packet[offset++] = Convert.ToByte(output.Length);
                        for (int i = 0; i < output.Length; i++)
                        {
                            Packet[offset++] = Convert.ToByte(output[i]);
                        }
                        // Waits for the short status reply, which is handled by this same method.
                        clientSocket.Send(Packet); buffer = new byte[10];
                        clientSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(OnRecieve), null);
                    }
                }
                else if (buffer[0] == 2)
                {
                    int type = buffer[1];
                    if (type == 1 || type == 3)
                    {
                        // An accepted status ends the TCP session; from here on the server is
                        // reached only over UDP.
                        clientSocket.Close();
                        clientSocket.Dispose();

                        if (FirstConnect)
                        {
                            FirstConnect = false;
                            Console.WriteLine("Connection Successfull with Holo Central.");

                            // Keepalive monitoring runs at the lowest priority beside the UDP
                            // listener; both loop forever.
                            Thread threadKeepAlive = new Thread(new ThreadStart(KeepAliveinMaster));
                            threadKeepAlive.Priority = ThreadPriority.Lowest; threadKeepAlive.Start();

                            Thread threadUdp = new Thread(new ThreadStart(SocketUdpListener));
                            threadUdp.Priority = ThreadPriority.Normal; threadUdp.Start();
                        }
                    }
                    else
                    {
                        if(type == 2)
                            Console.WriteLine("Network Error. Check your connection and try again.\nPress any key to exit...");
                        else if(type == 4)
                            Console.WriteLine("This tool is closed or has issues, please request a new tool.\nPress any key to exit...");
                        Console.WriteLine("Connection Cancelled.");
                        clientSocket.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        /// <summary>
        /// Runs on its own thread and binds a separate UDP socket on PortListen, leaving the TCP
        /// field untouched.
        /// </summary>
        public void SocketUdpListener()
        {
            Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint listenPoint = new IPEndPoint(IPAddress.Any, PortListen);
            EndPoint remoteEndPoint = listenPoint;
            clientSocket.Bind(listenPoint);

            byte[] buffer = new byte[5];
            Console.WriteLine("Listen in UDP Port: " + PortListen + " to cross stats-information.");
            Console.WriteLine("We recommend you to not close this window.");
            while (true)
            {
                // ReceiveFrom overwrites remoteEndPoint with the sender's address, so every reply
                // goes back to whoever asked.
                clientSocket.ReceiveFrom(buffer, ref remoteEndPoint);
                if (buffer.Length >= 2)
                {
                    // The second byte must be the character '1' (code 49). The first byte then
                    // selects the query: 1 for stats, 2 for keepalive, 3 for URL.
                    if (buffer[1] == '1')
                    {
                        try
                        {
                            if (buffer[0] == 1)
                            {
                                // The reply is 1, the name length, the name, the online users,
                                // the release, the emulator name length, then the emulator name.
                                // Each char and count goes through Convert.ToByte, which throws
                                // above 255; the query then gets no reply.
                                buffer = new byte[5 + HoloName.Length +
                                                  EmulatorName.Length];
                                int contador = 0;
                                buffer[contador++] = 1;
                                buffer[contador++] = Convert.ToByte(HoloName.Length);
                                for (int i = 0; i < HoloName.Length; i++)
                                {
                                    buffer[contador++] = Convert.ToByte(HoloName[i]);
                                }
                                buffer[contador++] = Convert.ToByte(OnlineUsers);
                                buffer[contador++] = Convert.ToByte(Release);
                                buffer[contador++] = Convert.ToByte(EmulatorName.Length);
                                for (int i = 0; i < EmulatorName.Length; i++)
                                {
                                    buffer[contador++] = Convert.ToByte(EmulatorName[i]);
                                }
                                clientSocket.SendTo(buffer, remoteEndPoint);
                            }
                            else if (buffer[0] == 2)
                            {
                                //KeepAlive
                                buffer = new byte[1];
                                buffer[0] = 2;
                                clientSocket.SendTo(buffer, remoteEndPoint);
                                // This timestamp is what keeps KeepAliveinMaster from registering
                                // again.
                                LastKeepAlive = Environment.TickCount;
                            }
                            else if (buffer[0] == 3)
                            {
                                // Reply is 3, the URL length, then the URL characters; each must
                                // fit in a byte.
                                buffer = new byte[2 + Url.Length];
                                buffer[0] = 3;
                                buffer[1] = Convert.ToByte(Url.Length);
                                for (int i = 0; i < Url.Length; i++)
                                {
                                    buffer[i + 2] = Convert.ToByte(Url[i]);
                                }
                                clientSocket.SendTo(buffer, remoteEndPoint);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.ToString());
                        }
                        // Restores a fresh 5-byte receive buffer, because each reply replaced it
                        // with a buffer of a different size.
                        buffer = new byte[5];
                    }
                }
            }
        }
        /// <summary>
        /// Every 120 seconds, if no UDP keepalive has arrived for more than 300 seconds, opens a
        /// new TCP connection to the central host. Connect errors raised here are swallowed, and
        /// the next round tries again.
        /// </summary>
        public void KeepAliveinMaster()
        {
            while (true)
            {
                Thread.Sleep(120 * 1000);
                if ((Environment.TickCount - LastKeepAlive) > (300 * 1000))
                {
                    try
                    {
                        clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        clientSocket.BeginConnect(new IPEndPoint(Dns.GetHostAddresses(CentralHost)[0], 27010), new AsyncCallback(OnConnect2), null);
                    }
                    catch (Exception) { }
                }
            }
        }
        /// <summary>
        /// Same as OnConnect, except the challenge reply goes to OnRecieve2.
        /// </summary>
        private void OnConnect2(IAsyncResult result)
        {
            try
            {
                clientSocket.EndConnect(result);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return;
            }

            if (clientSocket.Connected)
            {
                byte[] Packet = new byte[2];
                Packet[0] = 1;
                Packet[1] = 48;

                clientSocket.Send(Packet);
                buffer = new byte[100];

                clientSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(OnRecieve2), null);
            }
        }
        /// <summary>
        /// Answers the challenge on a reconnect. Any reply that is not a complete type 1 message
        /// closes the socket.
        /// </summary>
        private void OnRecieve2(IAsyncResult result)
        {
            try
            {
                int count = clientSocket.EndReceive(result);
                if (buffer[0] == 1)
                {
                    int length = buffer[1];
                    if (count == length + 2)
                    {
                        string output = DecodeBase64(Encoding.UTF8.GetString(buffer, 2, length));
                        output = EncodeBase64("S" + output + "E");

                        string PortListenOutput = EncodeBase64(PortListen.ToString());

                        byte[] Packet = new byte[4 + output.Length + PortListenOutput.Length];
                        Packet[0] = 2; Packet[1] = 48;

                        Packet[2] = Convert.ToByte(PortListenOutput.Length);
                        int offset = 3;
                        for (int i = 0; i < PortListenOutput.Length; i++)
                        {
                            Packet[offset++] = Convert.ToByte(PortListenOutput[i]);
                        }
                        Packet[offset++] = Convert.ToByte(output.Length);
                        for (int i = 0; i < output.Length; i++)
                        {
                            Packet[offset++] = Convert.ToByte(output[i]);
                        }
                        clientSocket.Send(Packet); buffer = new byte[10];
                        // The status reply is handled by OnRecieve. Since FirstConnect is already
                        // false there, it only closes the socket and starts no new threads.
                        clientSocket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, new AsyncCallback(OnRecieve), null);
                        return;
                    }
                }
                clientSocket.Close();
                clientSocket.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                clientSocket.Close();
            }
        }
    }
}

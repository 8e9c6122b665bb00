/*
 * Runs the hotel program as a child process against a real MySQL database and checks both of its
 * network sides. The hotel's standard output flows line by line into Output, and WaitForLine takes
 * lines off that queue, so a test must wait for lines in the order the hotel prints them. Accept,
 * Register and Reset answer the hotel's TCP link on Central, while Query sends the UDP queries the
 * hotel answers once registered. Rows written with Sql before StartHotel set what the hotel reads
 * when it starts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Xunit;

namespace Holo_Central_Tests
{
    // Each test loads the schema, plays the Holo Central service on 127.0.0.1:27010 and starts the
    // hotel program as a hotel runs it. The tests of one class run one after another, so they share
    // that port. The database and its user are the README's, which .ci/run sets up.
    public class HoloCentralTests : IDisposable
    {
        private const string Database = "server=127.0.0.1;port=3306;user id=holo;password=holo;database=holo";
        private const int UdpPort = 30001;
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Expected answer to query 3: type 3, then 9, the length of "localhost", then its bytes.
        /// </summary>
        private static readonly byte[] Url = [3, 9, .. Encoding.ASCII.GetBytes("localhost")];
        // The first line that the hotel prints for a failed link.
        private const string LinkFailure = "System.Net.Sockets.SocketException";
        private readonly TcpListener Central = new TcpListener(IPAddress.Loopback, 27010);
        private readonly BlockingCollection<string> Output = new BlockingCollection<string>();
        private Process Hotel;

        public HoloCentralTests()
        {
            // Dropping first lets the script recreate both tables, and xUnit runs this constructor
            // for each test, so every test starts from the schema's rows whatever an earlier test
            // changed.
            Sql("DROP TABLE IF EXISTS server_status, cms_settings;" +
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            // Listening starts before StartHotel, so a hotel that connects before Accept is called
            // waits in the backlog instead of being refused.
            Central.Start();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree and WaitForExit waits for it, so UDP port
            // 30001 is free for the next test's hotel; Stop frees 27010 for the next constructor.
            Hotel?.Kill(true);
            Hotel?.WaitForExit();
            Central.Stop();
        }

        private static void Sql(string Text, object Value = null)
        {
            using MySqlConnection Connection = new MySqlConnection(Database);
            Connection.Open();
            MySqlCommand Command = new MySqlCommand(Text, Connection);
            // Added even when Text has no @value, so one helper serves both the schema load and
            // single-value statements.
            Command.Parameters.AddWithValue("@value", Value);
            Command.ExecuteNonQuery();
        }

        private void StartHotel(string Password = "holo")
        {
            ProcessStartInfo Start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // The values mirror Database, with Password in place of its password and UdpPort last;
            // passing "wrong" is how a test makes the hotel's database connection fail.
            foreach (string Argument in new[] { Path.Combine(AppContext.BaseDirectory, "HoloCentralTest.dll"),
                                                "127.0.0.1", "3306", "holo", Password, "holo", UdpPort.ToString() })
                Start.ArgumentList.Add(Argument);
            Start.Environment["HOLO_CENTRAL_HOST"] = "127.0.0.1";
            Hotel = Process.Start(Start);
            // Attached before BeginOutputReadLine starts reading, so no line is missed; a null
            // Data marks the end of output and is not queued.
            Hotel.OutputDataReceived += (sender, e) => { if (e.Data != null) Output.Add(e.Data); };
            Hotel.BeginOutputReadLine();
        }

        private void WaitForLine(string Start, TimeSpan? Within = null)
        {
            // Within bounds each take, not the whole search, and every line taken, matched or not,
            // is gone for later calls.
            while (Output.TryTake(out string Line, Within ?? Wait))
                if (Line.StartsWith(Start))
                    return;
            Assert.Fail("The hotel never printed: " + Start);
        }

        // Plays the service as the hotel opens the link: takes the hotel's connection and [1, 48].
        private TcpClient Accept(TimeSpan Within)
        {
            Task<TcpClient> Connection = Central.AcceptTcpClientAsync();
            Assert.True(Connection.Wait(Within), "The hotel did not connect to Holo Central.");
            TcpClient Client = Connection.Result;
            // A silent hotel makes reads throw after Wait instead of hanging the test; 48 below is
            // the byte of '0'.
            Client.GetStream().ReadTimeout = (int)Wait.TotalMilliseconds;
            Assert.Equal(new byte[] { 1, 48 }, Read(Client.GetStream(), 2));
            return Client;
        }

        // Plays the service for one registration: sends the encoded challenge, reads the answer and
        // sends [2, Reply]. Returns the encoded port and proof that the hotel sent.
        private (string Port, string Proof) Register(string Challenge, byte Reply, TimeSpan Within)
        {
            using TcpClient Client = Accept(Within);
            NetworkStream Stream = Client.GetStream();
            // The challenge goes out byte for byte as the test gives it, after its length in one
            // byte.
            Stream.Write([1, (byte)Challenge.Length, .. Encoding.ASCII.GetBytes(Challenge)]);
            byte[] Head = Read(Stream, 3);
            // The third header byte is the port's length; the proof's length follows the port as
            // its own byte.
            Assert.Equal(new byte[] { 2, 48 }, Head[..2]);
            string Port = Encoding.ASCII.GetString(Read(Stream, Head[2]));
            string Proof = Encoding.ASCII.GetString(Read(Stream, Read(Stream, 1)[0]));
            Stream.Write([2, Reply]);
            // An accepted hotel closes the link once it has taken the reply.
            if (Reply == 1)
                Assert.Equal(-1, Stream.ReadByte());
            return (Port, Proof);
        }

        // Plays a service that resets the link once the hotel has opened it.
        private void Reset(TimeSpan Within)
        {
            using TcpClient Client = Accept(Within);
            // A zero linger timeout makes the close send a reset rather than an orderly shutdown.
            Client.LingerState = new LingerOption(true, 0);
            // Closed without the stream, which would end the link in order first.
            Client.Client.Close();
        }

        private static byte[] Read(NetworkStream Stream, int Count)
        {
            byte[] Bytes = new byte[Count];
            Stream.ReadExactly(Bytes);
            return Bytes;
        }

        private static byte[] Query(byte Type)
        {
            using UdpClient Udp = new UdpClient();
            Udp.Client.ReceiveTimeout = (int)Wait.TotalMilliseconds;
            Udp.Connect(IPAddress.Loopback, UdpPort);
            Udp.Send([Type, (byte)'1']);
            IPEndPoint From = null;
            // When nothing arrives within Wait, Receive throws SocketException, which the tests
            // take as proof that nothing answered.
            return Udp.Receive(ref From);
        }

        private static byte[] Stats(string Name, byte Users)
        {
            // For "Holo Hotel" with 12 users this gives 1, 10, the ten name bytes, 12, 63, then
            // 13, the length of "Holo Emulator", and its bytes; users takes one byte.
            return [1, (byte)Name.Length, .. Encoding.ASCII.GetBytes(Name), Users, 63, 13, .. Encoding.ASCII.GetBytes("Holo Emulator")];
        }

        [Fact]
        public void StartsRegistersAndAnswersStatsQueries()
        {
            Sql("UPDATE server_status SET users_online = @value", 12);
            StartHotel();
            WaitForLine("Hotel Url: http://localhost");

            // Port and proof are compared as the hotel sent them, still encoded; the port part is
            // the same in every test because UdpPort is fixed.
            Assert.Equal(("YkznYwv@", "Qju2M/Q@"), Register("MOq1", 1, Wait));
            WaitForLine("Connection Successfull with Holo Central.");
            WaitForLine("Listen in UDP Port: " + UdpPort);

            Assert.Equal(Stats("Holo Hotel", 12), Query(1));
            // The keep-alive query 2 is answered by the single byte 2.
            Assert.Equal(new byte[] { 2 }, Query(2));
            Assert.Equal(Url, Query(3));
        }

        [Fact]
        public void FailedLinkAtTheStartIsReportedAndTheProgramRuns()
        {
            StartHotel();
            Reset(Wait);
            WaitForLine(LinkFailure);
            Assert.False(Hotel.HasExited);
            Hotel.Kill(true);
            Hotel.WaitForExit();

            // With nothing on 27010 the second hotel's link is refused rather than reset, and both
            // failures must leave the program running.
            Central.Stop();
            StartHotel();
            WaitForLine(LinkFailure);
            Assert.False(Hotel.HasExited);
        }

        [Fact]
        public void RefusedRegistrationIsCancelledAndNoUdpPortOpens()
        {
            StartHotel();
            Assert.Equal(("YkznYwv@", "Q/3o9tcu"), Register("StcC9n@@", 2, Wait));
            WaitForLine("Network Error. Check your connection and try again.");
            WaitForLine("Connection Cancelled.");
            // No UDP listener opened, so Query throws.
            Assert.Throws<SocketException>(() => Query(2));
        }

        [Fact]
        public void WrongDatabasePasswordEndsTheProgram()
        {
            StartHotel("wrong");
            WaitForLine("Failed to open connection for database client, exception message: ");
            Assert.True(Hotel.WaitForExit(Wait));
        }

        [Fact]
        public void MissingHotelNameAndUrlSchemeStillRegister()
        {
            // Without cms_name the name is empty, and the count is the schema's 0; a cms_url
            // without a scheme still gives the same Url answer.
            Sql("DELETE FROM cms_settings WHERE variable = @value", "cms_name");
            Sql("UPDATE cms_settings SET value = @value WHERE variable = 'cms_url'", "localhost");
            StartHotel();
            Register("MOq1", 1, Wait);
            WaitForLine("Listen in UDP Port: " + UdpPort);

            Assert.Equal(Stats("", 0), Query(1));
            Assert.Equal(new byte[] { 2 }, Query(2));
            Assert.Equal(Url, Query(3));
        }

        [Fact]
        public void StatsThatDoNotFitTheirBytesLeaveTheListenerRunning()
        {
            // 300 does not fit the byte Stats gives the count, so query 1 gets no answer and an
            // OverflowException line, while query 2 must still be answered.
            Sql("UPDATE server_status SET users_online = @value", 300);
            StartHotel();
            Register("MOq1", 1, Wait);
            WaitForLine("Listen in UDP Port: " + UdpPort);

            Assert.Throws<SocketException>(() => Query(1));
            WaitForLine("System.OverflowException");
            Assert.Equal(new byte[] { 2 }, Query(2));
        }

        [Fact]
        public void OnlineUsersFollowTheDatabaseAfterTheFirstMinute()
        {
            StartHotel();
            Register("MOq1", 1, Wait);
            WaitForLine("Listen in UDP Port: " + UdpPort);
            // Changed after start; the loop polls each second and allows a minute plus Wait before
            // failing.
            Sql("UPDATE server_status SET users_online = @value", 7);

            Stopwatch Clock = Stopwatch.StartNew();
            while (!Query(1).AsSpan().SequenceEqual(Stats("Holo Hotel", 7)))
            {
                Assert.True(Clock.Elapsed < TimeSpan.FromSeconds(60) + Wait, "The online count never changed.");
                Thread.Sleep(1000);
            }
        }

        [Fact]
        public void SilentServiceGetsANewRegistration()
        {
            StartHotel();
            Register("MOq1", 1, Wait);
            WaitForLine("Listen in UDP Port: " + UdpPort);

            // The watchdog looks every two minutes, and its count starts from the machine's boot. At
            // its first look the service is down, at the second it resets the link, then it answers.
            TimeSpan Watchdog = TimeSpan.FromMilliseconds(120000 + Math.Max(0, 300000 - Environment.TickCount64));
            Central.Stop();
            WaitForLine(LinkFailure, Watchdog + Wait);
            Central.Start();
            // Each later look comes two minutes after the last, so the reset and the new
            // registration each get two minutes plus Wait.
            Reset(TimeSpan.FromMinutes(2) + Wait);
            WaitForLine(LinkFailure);
            Assert.Equal(("YkznYwv@", "Q/3o7tPCTU@@"), Register("Stc/LOn@", 1, TimeSpan.FromMinutes(2) + Wait));

            Assert.Equal(Stats("Holo Hotel", 0), Query(1));
            Assert.False(Hotel.HasExited);
            // Output holds only lines after the last match taken, so this checks that the new
            // registration printed no success line.
            Assert.DoesNotContain("Connection Successfull with Holo Central.", Output);
        }
    }
}

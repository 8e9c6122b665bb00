/*
 * Reads the emulator's status and the CMS settings from a MySQL database named on the command
 * line, then registers the hotel with a HoloCentral instance. A background thread keeps polling
 * the same status table and forwards the online user count to that instance. The connection is
 * shared, so Main closes it before starting the thread.
 */
using System;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using System.Data;
using Holo_Central;

namespace Holo_Central_Test
{
    class Program
    {
        /// <summary>
        /// Built once in Main before the polling thread starts, which then calls it on every cycle.
        /// </summary>
        private static HoloCentral Central;

        private static string EmulatorName;
        private static int UsersOnline;
        private static string HotelUrl;
        private static string HotelName;
        private static int CentralPort;

        /// <summary>
        /// Shared by Main, GetCmsValue and Update. Main opens and closes it first, then Update
        /// opens and closes it once per cycle.
        /// </summary>
        private static MySqlConnection mConnection;

        /// <summary>
        /// Returns 63 for any build number.
        /// </summary>
        static int GetRHabbo(int Build)
        {
            if (Build >= 13372)
                return 63;
            else
                return 63;
        }
        /// <summary>
        /// Waits one minute, then reads the first server_status row in a loop. While status is 1 it
        /// pushes users_online to Central and sleeps three minutes. An empty table or any other
        /// status ends the loop, and with it the thread.
        /// </summary>
        public static void Update()
        {
            Thread.Sleep(60000);
            while(true)
            {
                mConnection.Open();

                DataTable Table = new DataTable();
                MySqlCommand Comm = new MySqlCommand("SELECT users_online,status FROM  `server_status` LIMIT 1;", mConnection);
                MySqlDataAdapter Adap = new MySqlDataAdapter(Comm);

                Adap.Fill(Table);

                if (Table.Rows.Count == 0)
                    return;

                DataRow Row = Table.Rows[0];

                UsersOnline = Convert.ToInt32(Row["users_online"]);

                bool IsEmulatorOn = true;

                // Any value other than 1, including 0, counts as the emulator being off.
                if (Convert.ToInt32(Row["status"]) != 1)
                    IsEmulatorOn = false;

                mConnection.Close();

                if (IsEmulatorOn)
                {
                    Central.UpdateOnlineUsers(UsersOnline);
                    Thread.Sleep(180000);
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Uses mConnection as it is, so the caller must already have it open. Returns the first
        /// matching value, or an empty string when no row matches.
        /// </summary>
        public static string GetCmsValue(string variable)
        {
            DataTable Table = new DataTable();
            MySqlCommand Comm = new MySqlCommand("SELECT value FROM `cms_settings` WHERE `variable`= @variable LIMIT 1;", mConnection);
            Comm.Parameters.AddWithValue("@variable", variable);
            MySqlDataAdapter Adap = new MySqlDataAdapter(Comm);

            Adap.Fill(Table);
            if (Table.Rows.Count > 0)
            {
                return Table.Rows[0]["value"].ToString();
            }
            return "";
        }

        public static void Main(string[] args)
        {
            // The arguments are server, port, user, password, database and central port, in that
            // order. Parsing index 5 first means a short or non-numeric argument list throws
            // before any connection is made.
            CentralPort = Convert.ToInt32(args[5]);

            MySqlConnectionStringBuilder ConStr = new MySqlConnectionStringBuilder();
            ConStr.Server = args[0];
            ConStr.Port = Convert.ToUInt32(args[1]);
            ConStr.UserID = args[2];
            ConStr.Password = args[3];
            ConStr.Database = args[4];
            mConnection = new MySqlConnection(ConStr.ToString());

            if (mConnection == null)
            {
                Console.WriteLine("Connection instance of database client holds no value.");
                return;
            }

            if (mConnection.State != System.Data.ConnectionState.Closed)
            {
                Console.WriteLine("Connection instance of database client requires to be closed before it can open again.");
                return;
            }

            try
            {
                mConnection.Open();
            }
            catch (MySqlException e)
            {
                Console.WriteLine("Failed to open connection for database client, exception message: " + e.Message);
                return;
            }

            // Any failure in the query or in the CMS lookups prints the exception and ends the
            // program before Central is created.
            try
            {
                DataTable Table = new DataTable();
                MySqlCommand Comm = new MySqlCommand("SELECT server_ver,users_online FROM  `server_status` LIMIT 1;", mConnection);
                MySqlDataAdapter Adap = new MySqlDataAdapter(Comm);

                Adap.Fill(Table);

                if (Table == null)
                    return;

                DataRow Row = Table.Rows[0];

                EmulatorName = Row["server_ver"].ToString();
                UsersOnline = Convert.ToInt32(Row["users_online"]);

                HotelUrl = GetCmsValue("cms_url");
                HotelName = GetCmsValue("cms_name");
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return;
            }

            // Closed after the query, so the connection is free for Update to open.
            mConnection.Close();

            Console.WriteLine("Hotel Url: " + HotelUrl);

            Central = new HoloCentral(EmulatorName, 63, HotelName, HotelUrl.Split(new string[] { "://" }, StringSplitOptions.None).Last(), "es:en", CentralPort);
            Central.UpdateOnlineUsers(UsersOnline);

            // This is a foreground thread, so the process keeps running after Main returns, until
            // Update exits.
            Thread CheckThread = new Thread(Update);
            CheckThread.Priority = ThreadPriority.Lowest;
            CheckThread.Start();
        }
    }
}

/*
 * Checks whether a TCP connection can be opened to a host on the port given as the first argument,
 * and appends a log of the attempt to the file named by the second argument. The host comes from
 * the PLDIAG_HOST environment variable, or a built-in default name when it is unset.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace PLdiag
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine ("ERROR: Invalid number of parameters.");
                // Exits with the argument count as its code, so 0 or 1, before the log file is
                // touched.
                Environment.Exit(args.Length);
            }
            string token;

            token = "Trying port " + args[0] + Environment.NewLine;
            File.AppendAllText(args[1], token);

            string website = Environment.GetEnvironmentVariable("PLDIAG_HOST") ?? "www.porttarget.example";
            int port = 0;
            // If the first argument is not a number, TryParse leaves port at 0.
            int.TryParse(args[0], out port);

            // Create a TCP/IP socket.
            Socket client = new Socket(AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);

            bool flag_conn_successful;
            flag_conn_successful = true;
            try
            {
                // A failed name lookup also raises SocketException, so it is logged by the same
                // handler.
                IPAddress ipAddress = Dns.GetHostAddresses(website)[0];
                client.Connect(website, port);
            }

            catch (SocketException e)
            {
                token = e.Message + Environment.NewLine;
                File.AppendAllText(args[1], token);
                // Clearing the flag keeps the success line out of the log after an error message.
                flag_conn_successful = false;
            }

            if (flag_conn_successful == true)
            {
                token = "Connection successful" + Environment.NewLine;
                File.AppendAllText(args[1], token);
                client.Close();
            }
        }
    }
}

// A stand-in for SQL Server, for trying the library where no SQL Server can be had: it speaks
// the part of TDS that System.Data.SqlClient uses and runs the statements on SQLite.
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    class Program
    {
        /// <summary>
        /// Arguments: the port (default 1433) and the data folder (default ./sqlserver-data).
        /// </summary>
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            string folder = args.Length > 1 ? args[1] : Path.Combine(Directory.GetCurrentDirectory(), "sqlserver-data");
            StandInServer server = new StandInServer(port, folder);
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port + ", data in " + folder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

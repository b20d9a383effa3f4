// Stand-in for the export portal (Siscomex, Portal Único). Started as:
//   mono Siscomex.exe http://127.0.0.1:<port>/ <data folder>
// and stopped with Ctrl+C or SIGTERM. See clsSiscomexServer for the routes and the data folder.
using System;
using System.Threading;

namespace Siscomex
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: Siscomex.exe http://127.0.0.1:<porta>/ <pasta de dados>");
                return 2;
            }
            using (clsSiscomexServer varServer = new clsSiscomexServer(args[0], args[1]))
            {
                varServer.Start();
                Console.WriteLine("Siscomex stand-in em " + varServer.Address + " dados " + args[1]);
                ManualResetEvent varStop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; varStop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => varStop.Set();
                varStop.WaitOne();
            }
            return 0;
        }
    }
}

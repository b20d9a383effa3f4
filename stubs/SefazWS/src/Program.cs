// Stand-in for the tax authorities' web services: starts clsSefazServer on the address and data folder
// given on the command line (SefazWS.exe http://127.0.0.1:18401/ /tmp/sefaz) until Ctrl+C or SIGTERM.
using System;
using System.Threading;

namespace SefazWS
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("uso: SefazWS.exe http://127.0.0.1:<porta>/ <pasta de dados>");
                return 2;
            }
            ManualResetEvent varStop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; varStop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => varStop.Set();
            using (clsSefazServer varServer = new clsSefazServer(args[0], args[1]))
            {
                varServer.Start();
                Console.WriteLine("SefazWS em " + args[0] + " (dados: " + args[1] + ")");
                varStop.WaitOne();
            }
            return 0;
        }
    }
}

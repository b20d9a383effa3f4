// Stand-in for the product's own cloud API: the program that starts clsFiscalApiServer.
// Usage: mono FiscalApi.exe http://127.0.0.1:18501/ <data folder>
using System;
using System.Threading;

namespace stubs.FiscalApi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("FiscalApi.exe <address> <data folder>"); return 2; }
            using (clsFiscalApiServer varServer = new clsFiscalApiServer(args[0], args[1]))
            {
                varServer.Start();
                Console.WriteLine($"FiscalApi stand-in on {args[0]}, data {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

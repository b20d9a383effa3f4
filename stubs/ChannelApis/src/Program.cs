// Stand-in for the web APIs of Omie, Bling, Mercado Livre and Questor SYN: the program that starts
// clsChannelApisServer. Usage: mono ChannelApis.exe http://127.0.0.1:18701/ <data folder>
using System;
using System.Threading;

namespace stubs.ChannelApis
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("ChannelApis.exe <address> <data folder>"); return 2; }
            using (clsChannelApisServer varServer = new clsChannelApisServer(args[0], args[1]))
            {
                varServer.Start();
                Console.WriteLine($"ChannelApis stand-in on {args[0]}, data {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

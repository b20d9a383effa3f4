// Stand-in for Amazon S3: the program that starts clsS3Server.
// Usage: mono S3.exe http://127.0.0.1:18502/ <data folder>   (a bucket is a folder in it)
using System;
using System.Threading;

namespace stubs.S3
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("S3.exe <address> <data folder>"); return 2; }
            using (clsS3Server varServer = new clsS3Server(args[0], args[1]))
            {
                varServer.Start();
                Console.WriteLine($"S3 stand-in on {args[0]}, data {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

// Stand-in for the OneDrive part of Microsoft Graph: the program that starts clsGraphDriveServer, or
// prints the token cache a try enters for a cloud-drive channel (clsTokenCache).
// Usage: mono GraphDrive.exe http://127.0.0.1:18702/ <data folder>
//        mono GraphDrive.exe /TOKENCACHE <data folder> <client id> <user name> [<tenant id>|""] [<scopes>] [<minutes>]
using System;
using System.Threading;

namespace stubs.GraphDrive
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 4 && args[0] == "/TOKENCACHE")
            {
                Console.WriteLine(clsTokenCache.funcMake(args[1], args[2], args[3], args.Length > 4 ? args[4] : "",
                    args.Length > 5 ? args[5] : "Files.ReadWrite.All", args.Length > 6 ? int.Parse(args[6]) : 60));
                return 0;
            }
            if (args.Length < 2) { Console.Error.WriteLine("GraphDrive.exe <address> <data folder> | /TOKENCACHE <data folder> <client id> <user name> [<tenant id>] [<scopes>] [<minutes>]"); return 2; }
            using (clsGraphDriveServer varServer = new clsGraphDriveServer(args[0], args[1]))
            {
                varServer.Start();
                Console.WriteLine($"GraphDrive stand-in on {args[0]}, data {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

// Starts the stand-in Content Manager server (see Server.cs): dotnet run --project stubs/CmServer -- PORT [NAME]
using System;
using System.Threading;

namespace CmServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var name = args.Length > 1 ? args[1] : "CMServiceAPI";
            new Server(int.Parse(args[0]), name).Start();

            Console.WriteLine(string.Format("Stand-in Content Manager server on http://localhost:{0}/{1}/ until stopped", args[0], name));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

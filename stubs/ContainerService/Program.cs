// Stand-in for the container service: starts ContainerServer and serves until the process is stopped.
using System;
using System.IO;
using System.Threading;

namespace ContainerService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ContainerService.exe PREFIX [DATA_FILE] [ACCESS_TOKEN_LIFETIME_SECONDS]");
                Console.Error.WriteLine("  e.g. ContainerService.exe http://127.0.0.1:8085/octo/cash-terminal/api/ tare-service.json 3600");
                return 2;
            }
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tare-service.json");
            var lifetime = TimeSpan.FromSeconds(args.Length > 2 ? int.Parse(args[2]) : 3600);
            using (new ContainerServer(args[0], dataFile, lifetime))
            {
                Console.WriteLine($"Container service stand-in on {args[0]} with {dataFile}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}

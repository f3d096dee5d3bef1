// Starts the plug-in in the example host and reads commands from standard input, one per line.
// Usage: dotnet run --project example -- [game folder]   (default: ./game)
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = new GameHost(args.Length > 0 ? args[0] : "game");
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                if (!host.Run(line)) break;
            }
            return 0;
        }
    }
}

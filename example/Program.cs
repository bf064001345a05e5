using System;
using System.IO;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- [--config DIR] [script]: runs host commands from the script
    /// file or standard input, one per line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = Path.Combine(Environment.CurrentDirectory, "config"), script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config") config = args[++i];
                else script = args[i];
            }
            var host = new Host(config);
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                try { host.Exec(line); }
                catch (Exception e) { Console.WriteLine("HOST " + line.Trim() + ": " + (e.InnerException ?? e).Message); }
            }
            return 0;
        }
    }
}

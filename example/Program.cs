using System;
using System.IO;

namespace StoreOrganizer.Example
{
    /// <summary>
    /// Loads the plug-in in the store of a file and plays the commands of a script, or of standard
    /// input, one a line. Usage: store.json [script] [work folder].
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: store.json [script] [work folder]");
                return 2;
            }
            var work = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "storeorganizer-" + Guid.NewGuid().ToString("N")));
            Console.WriteLine("work folder · " + work);
            var host = new Host(StoreBuilder.Read(args[0]), work);
            var input = args.Length > 1 ? new StreamReader(args[1]) : Console.In;
            for (var line = input.ReadLine(); line != null; line = input.ReadLine())
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#"))
                {
                    Console.WriteLine(line);
                    continue;
                }
                Console.WriteLine("> " + line.Trim());
                var output = host.Do(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
            return 0;
        }
    }
}

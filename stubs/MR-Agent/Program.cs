// Stand-in for MR-Agent.exe, the companion agent's installer, another product that these machines
// lack. With /i it creates the APPDIR folder it is given and lists there each NAME=VALUE it received,
// one a line, in MR-Agent.properties; with /x it prints that it uninstalls. It exits 0.
using System;
using System.IO;
using System.Linq;

namespace MR_Agent
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string[] properties = args.Where(arg => arg.Contains("=")).ToArray();
            if (args.Contains("/i"))
            {
                string appDir = properties.First(property => property.StartsWith("APPDIR=")).Substring("APPDIR=".Length);
                Directory.CreateDirectory(appDir);
                File.WriteAllLines(Path.Combine(appDir, "MR-Agent.properties"), properties);
                Console.WriteLine("MR-Agent: installed into " + appDir);
            }
            else if (args.Contains("/x"))
            {
                Console.WriteLine("MR-Agent: uninstalling");
            }
            return 0;
        }
    }
}

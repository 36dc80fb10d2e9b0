// Stand-in for npm's tfx.cmd shim, which the Windows shell runs and these machines lack: it runs
// tfx-cli with node from the folder it sits in, in the current folder, and returns tfx's exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace tfx
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string cli = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "node_modules", "tfx-cli", "_build", "tfx-cli.js");
            var start = new ProcessStartInfo("node", string.Join(" ", new[] { cli }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false
            };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}

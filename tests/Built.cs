using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The programs share the temp folder and one X display, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>
    /// Runs a built program of the repo, copied beside the tests, through mono.
    /// </summary>
    internal static class Built
    {
        public static string Path(string exe)
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
        }

        public static string NewFolder()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int Run(string exe, string arguments, out string output, params string[] environment)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path(exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            for (int index = 0; index < environment.Length; index += 2)
            {
                start.EnvironmentVariables[environment[index]] = environment[index + 1];
            }
            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}

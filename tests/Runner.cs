/*
 * Helpers that start a program under mono in a given working folder, collect DALVIRO.exe's
 * standard output, and create a new empty temporary folder per call. Every end-to-end test and the
 * ILO fixture start their processes here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DALVIRO.Tests
{
    // Runs DALVIRO.exe as its users do: under mono, in a working folder of the test's own.
    static class Runner
    {
        /// <summary>
        /// Found by replacing /tests/bin/ with /src/bin/, so the program must be built into the
        /// matching configuration folder.
        /// </summary>
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/src/bin/"), "DALVIRO.exe");

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dalviro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Run(string folder, params string[] args)
        {
            // Reads stdout to its end, so this returns only once the program closes its output,
            // normally on exit.
            return Mono(Exe, folder, args).StandardOutput.ReadToEnd();
        }

        public static Process Mono(string exe, string folder, params string[] args)
        {
            // Each argument is quoted so that an empty one, like ILO's "" outside iLO 2 mode,
            // still reaches the program as an argument.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            return Process.Start(info);
        }

        /// <summary>
        /// Valid credentials and two read commands. Tests derive failing variants from it by string
        /// replacement.
        /// </summary>
        public const string Script =
            "<RIBCL VERSION=\"2.0\">\n" +
            "  <LOGIN USER_LOGIN=\"admin\" PASSWORD=\"secret\">\n" +
            "    <RIB_INFO MODE=\"read\">\n      <GET_FW_VERSION/>\n    </RIB_INFO>\n" +
            "    <SERVER_INFO MODE=\"read\">\n      <GET_HOST_POWER_STATUS/>\n    </SERVER_INFO>\n" +
            "  </LOGIN>\n</RIBCL>\n";
    }
}

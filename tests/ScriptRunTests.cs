/*
 * End-to-end tests of running scripts against the ILO fixture. They cover success and login
 * failure, credentials and variables from the command line, and where logs go for IP, DNS and IPv6
 * servers or with -l and -n. They also cover an unreachable port and an iLO 2 server. Each test
 * reads back the console output and the log files that DALVIRO.exe writes in the test's folder.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DALVIRO.Tests
{
    public class ScriptRunTests : IClassFixture<ILO>
    {
        private readonly string server;
        private readonly string folder = Runner.NewFolder();

        public ScriptRunTests(ILO ilo)
        {
            server = "127.0.0.1:" + ilo.Port;
            File.WriteAllText(Path.Combine(folder, "ok.xml"), Runner.Script);
            // Only the password differs, so the fixture should refuse the login with status
            // 0x005F.
            File.WriteAllText(Path.Combine(folder, "wrong.xml"), Runner.Script.Replace("\"secret\"", "\"wrong\""));
        }

        private string Log(string name)
        {
            return File.ReadAllText(Path.Combine(folder, name));
        }

        [Fact]
        public void RunsScriptAndReportsLoginFailure()
        {
            string output = Runner.Run(folder, "-s", server, "-f", "ok.xml", "-v");
            Assert.Contains("Detecting iLO....", output);
            Assert.Contains("DALVIRO.exe: Sending (", output);
            // Two matches, one per command in Runner.Script, each with status 0x0000.
            Assert.Equal(2, Regex.Matches(output, "STATUS=\"0x0000\"\\s+MESSAGE='No error'").Count);
            Assert.Contains("Script succeeded for IP:" + server, output);
            Assert.Contains("MESSAGE='No error'", Log("127.0.0.1"));

            output = Runner.Run(folder, "-s", server, "-f", "wrong.xml");
            // The reply keeps the server's CRLF between attributes.
            Assert.Contains("STATUS=\"0x005F\"\r\n    MESSAGE='Login failed.'", output);
            Assert.Contains("Script failed for IP:" + server, output);
            // The successful run before wrote to the same log, so the failure must be its last
            // line.
            Assert.EndsWith("Script failed for IP:" + server, Log("127.0.0.1").Trim());
        }

        [Fact]
        public void CommandLineSetsCredentialsAndVariables()
        {
            File.WriteAllText(Path.Combine(folder, "vars.xml"), Runner.Script.Replace("\"admin\"", "\"%user%\"").Replace("\"secret\"", "\"%pass%\""));
            // wrong.xml holds the wrong password, so success shows that -u and -p replace the
            // script's login values.
            Assert.Contains("Script succeeded for IP:" + server, Runner.Run(folder, "-s", server, "-f", "wrong.xml", "-u", "admin", "-p", "secret"));
            Assert.Contains("Script succeeded for IP:" + server, Runner.Run(folder, "-s", server, "-f", "vars.xml", "-t", "user=admin,pass=secret"));
        }

        [Fact]
        public void LogsWhereTheOptionsSay()
        {
            Runner.Run(folder, "-s", server, "-f", "ok.xml", "-l", "run.log");
            Runner.Run(folder, "-s", server, "-f", "wrong.xml", "-l", "run.log");
            // The (?s) pattern lets .* cross lines and requires the second run's result after the
            // first, so run.log is appended to rather than rewritten.
            Assert.Matches("(?s)Script succeeded for IP:.*Script failed for IP:", Log("run.log"));

            Assert.Contains("Script succeeded for DNS:localhost", Runner.Run(folder, "-s", "localhost" + server.Substring(9), "-f", "ok.xml"));
            Assert.Contains("Script succeeded for DNS:localhost", Log("localhost"));
            Assert.Contains("Script succeeded for IP:::1", Runner.Run(folder, "-s", "[::1]" + server.Substring(9), "-f", "ok.xml"));
            // The log name for an IPv6 host has its colons replaced: ::1 becomes __1.
            Assert.Contains("Script succeeded for IP:::1", Log("__1"));

            string quiet = Runner.NewFolder();
            File.Copy(Path.Combine(folder, "ok.xml"), Path.Combine(quiet, "ok.xml"));
            Assert.Contains("Script succeeded", Runner.Run(quiet, "-s", server, "-f", "ok.xml", "-n"));
            // With -n the folder holds only ok.xml, so no log file was written.
            Assert.Single(Directory.GetFiles(quiet));
        }

        [Fact]
        public void ReportsAnUnreachableILO()
        {
            // A port just freed has no listener, so connecting fails. The tool is expected to
            // print its reconnect message, then report and log the error.
            string output = Runner.Run(folder, "-s", "127.0.0.1:" + ILO.FreePort(), "-f", "ok.xml");
            Assert.Contains("Reconnecting to iLO. Please wait...", output);
            Assert.Contains("ERROR:", output);
            Assert.Contains("ERROR:", Log("127.0.0.1"));
            Assert.Contains("Script failed for IP:127.0.0.1", Log("127.0.0.1"));
        }

        [Fact]
        public void RefusesILO2()
        {
            // ILO(true) passes --ilo2. Leaving the using block disposes it, which kills the
            // process after the assertion.
            using (ILO ilo2 = new ILO(true))
                Assert.Contains("ERROR:DALVIRO.exe does not support iLO 2.", Runner.Run(folder, "-s", "127.0.0.1:" + ilo2.Port, "-f", "ok.xml"));
        }
    }
}

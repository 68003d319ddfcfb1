/*
 * Starts the iLO server program built under stubs/iLO as a mono child process, waits until its
 * port accepts connections, and kills it on Dispose. xUnit test classes use it as a shared
 * fixture, and RefusesILO2 builds one in iLO 2 mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DALVIRO.Tests
{
    // The iLO stand-in of stubs/iLO, started on a free loopback port with user admin, password secret.
    public class ILO : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Set by the field initializer, so the port is chosen before the constructor hands it to
        /// the server.
        /// </summary>
        public readonly int Port = FreePort();

        public ILO() : this(false) { }

        internal ILO(bool ilo2)
        {
            // The server's path is found by swapping /tests/bin/ in the test's base directory,
            // which needs forward-slash paths.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace("/tests/bin/", "/stubs/iLO/bin/"), "iLO.exe");
            process = Runner.Mono(exe, Path.GetTempPath(), Port.ToString(), "admin", "secret", ilo2 ? "--ilo2" : "");
            // Reading output asynchronously keeps draining the child's redirected stdout so that
            // it cannot fill the pipe and block.
            process.OutputDataReceived += (sender, line) => { };
            process.BeginOutputReadLine();
            // Polls up to 100 times, 100 ms apart (about 10 seconds), then carries on even if
            // nothing is listening yet.
            for (int i = 0; i < 100 && !Listening(Port); i++)
                Thread.Sleep(100);
        }

        public static int FreePort()
        {
            // Port 0 makes the system choose a free loopback port; it is read back and released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}

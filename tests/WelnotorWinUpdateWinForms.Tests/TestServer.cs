using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Welnotor.WinUpdate.Tests
{
    //
    // The package-server stand-in of the README (python3 -m http.server) on a free loopback port,
    // and the folders of the repository that the tests use.
    //
    public sealed class TestServer : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static readonly string Stubs = Path.Combine(Root, "stubs");
        /// <summary>
        /// Set by the field initializer, before the constructor starts the server on it.
        /// </summary>
        public readonly int Port = FreePort();
        private readonly Process server;

        public TestServer(string sDirectory)
        {
            server = Process.Start(new ProcessStartInfo("python3", string.Format("-m http.server --bind 127.0.0.1 --directory \"{0}\" {1}", sDirectory, Port)) { UseShellExecute = false, RedirectStandardError = true });
            // Up to 100 tries 100 ms apart, about 10 s; if the server never answers, the
            // constructor still returns and the test's own requests fail.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // An accepted connection means python is listening.
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public ConnectionSettings Settings()
        {
            return new ConnectionSettings { Server = "127.0.0.1", Port = Port, Location = "updates", Manifest = "Manifest.xml" };
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; Stop releases it for the server to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        private static string FindRoot()
        {
            string sDirectory = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(sDirectory, "stubs")))
                sDirectory = Path.GetDirectoryName(sDirectory.TrimEnd(Path.DirectorySeparatorChar));
            return sDirectory;
        }

        public void Dispose()
        {
            server.Kill();
            // Waiting for the exit means the process has ended before the next test starts its own
            // server.
            server.WaitForExit();
        }
    }
}

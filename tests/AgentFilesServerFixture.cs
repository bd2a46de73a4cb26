using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// Runs the stand-in agent-files server on a free loopback port, knowing KnownToken, and points
    /// web requests at it as their proxy.
    /// </summary>
    public sealed class AgentFilesServerFixture : IDisposable
    {
        public const string KnownToken = "US:Abcdefghij0123456789abcdefghij0";
        public static readonly string[] ConfigFiles = { "config.json", "cafile.pem", "client.crt", "client.key" };
        private readonly TempDir data = new TempDir();

        public AgentFilesServerFixture()
        {
            // The server answers only requests whose token_id header names a folder in its data
            // folder, and this is that folder. data.Path already ends with a separator.
            string tokenDir = "abcdefghij0123456789abcdefghij0/";
            Directory.CreateDirectory(data.Path + tokenDir);
            foreach (string name in ConfigFiles)
            {
                data.Write(tokenDir + name, "served " + name);
            }
            // Binding port 0 lets the system choose a free port. The listener is then stopped so
            // the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string certificate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/AgentFilesServer/bin/cert/cert.pfx");
            // A background thread keeps the server's endless accept loop from holding the test
            // process open.
            new Thread(() => AgentFilesServer.Program.Main(new[] { port.ToString(), certificate, data.Path })) { IsBackground = true }.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            while (true)
            {
                try
                {
                    // This bare connect only shows that the server is listening. The server then
                    // fails to read a request head from the closed connection and logs that.
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public void Dispose()
        {
            data.Dispose();
        }
    }
}

// Stand-in for the platform's agent-files endpoint, GET /api/v1/get_agent_files:
//   AgentFilesServer.exe <port> <certificate.pfx> <data folder>
// It is reached as the client's HTTP proxy on 127.0.0.1:<port>; it accepts the CONNECT tunnel and
// takes the TLS server side inside it. A token is known when the data folder holds a folder named
// as the token_id header; the answer maps each file name in it to the file's text.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace AgentFilesServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            var certificate = new X509Certificate2(args[1], "");
            listener.Start();
            Console.WriteLine("Listening on " + listener.LocalEndpoint);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream(), certificate, args[2]);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Connection failed: " + e.Message);
                    }
                }
            }
        }

        private static void Serve(Stream network, X509Certificate2 certificate, string dataDir)
        {
            if (!ReadHead(network)[0].StartsWith("CONNECT "))
            {
                Respond(network, "404 Not Found", "");
                return;
            }
            Respond(network, "200 Connection established", null);
            using (var tls = new SslStream(network))
            {
                tls.AuthenticateAsServer(certificate);
                string[] head = ReadHead(tls);
                string token = head.Where(line => line.StartsWith("token_id:", StringComparison.OrdinalIgnoreCase))
                    .Select(line => line.Substring("token_id:".Length).Trim()).FirstOrDefault() ?? "";
                string tokenDir = Path.Combine(dataDir, token);
                Console.WriteLine(head[0] + " token_id: " + token);
                if (!head[0].StartsWith("GET /api/v1/get_agent_files "))
                {
                    Respond(tls, "404 Not Found", "");
                }
                else if (token == "" || !Directory.Exists(tokenDir))
                {
                    Respond(tls, "401 Unauthorized", "");
                }
                else
                {
                    var files = Directory.GetFiles(tokenDir).ToDictionary(Path.GetFileName, File.ReadAllText);
                    Respond(tls, "200 OK", JsonConvert.SerializeObject(files));
                }
            }
        }

        /// <summary>
        /// Reads a request line and its headers up to the empty line, one byte at a time so that
        /// nothing after them is taken from the stream.
        /// </summary>
        private static string[] ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    throw new IOException("The connection closed before the request ended.");
                }
                head.Append((char)b);
            }
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Writes a status line; with a body, also its headers, which say that the connection closes
        /// after it, and the body.
        /// </summary>
        private static void Respond(Stream stream, string status, string body)
        {
            string response = "HTTP/1.1 " + status + "\r\n";
            if (body != null)
            {
                response += "Content-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(response + "\r\n" + (body ?? ""));
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}

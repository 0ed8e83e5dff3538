// The site stand-in: a stand-in for the video sites and their sign-in pages, for the library's
// tests and example. It is none of them: all it answers comes from the files under its root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SiteStandIn
{
    /// <summary>
    /// An HTTP proxy on 127.0.0.1 that answers every request from the file
    /// &lt;root&gt;/&lt;host&gt;/&lt;path?query&gt;; CONNECT tunnels get TLS under a certificate for
    /// the host issued from the stand-in's test CA. One request per connection.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly string root;
        private readonly TcpListener listener;
        private readonly X509Certificate2 ca;
        private readonly Dictionary<string, X509Certificate2> certificates = new Dictionary<string, X509Certificate2>();

        private StandIn(string root, int port)
        {
            this.root = Path.GetFullPath(root);
            ca = X509Certificate2.CreateFromPem(resource("ca.pem"), resource("ca.key"));
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(acceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>Serves the content root on the port (0: a free one).</summary>
        public static StandIn Start(string root, int port)
        {
            return new StandIn(root, port);
        }

        /// <summary>The port it listens on.</summary>
        public int Port { get; }

        /// <summary>Stops listening.</summary>
        public void Dispose()
        {
            listener.Stop();
        }

        private void acceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        private void serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    List<string> head = readHead(stream);
                    string[] request = head[0].Split(' ');
                    string host;
                    if (request[0] == "CONNECT")
                    {
                        // CONNECT host:443, then the request in origin-form inside the tunnel.
                        host = request[1];
                        write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        SslStream ssl = new SslStream(stream);
                        // A proxy normally relays a CONNECT tunnel to the named host. This one
                        // ends the TLS itself under a certificate from its own test CA, so a
                        // client must trust that CA, whereas the real sites present publicly
                        // trusted certificates.
                        ssl.AuthenticateAsServer(certificateFor(hostName(host)));
                        stream = ssl;
                        head = readHead(stream);
                        request = head[0].Split(' ');
                    }
                    else
                    {
                        // Absolute-form: http://host[:port]/path?query
                        string target = request[1];
                        int start = target.IndexOf("://") + 3;
                        int end = target.IndexOfAny(new char[] { '/', '?' }, start);
                        if (end < 0)
                            end = target.Length;
                        host = target.Substring(start, end - start);
                        request[1] = target.Substring(end);
                        if (!request[1].StartsWith("/"))
                            request[1] = "/" + request[1];
                    }
                    answer(stream, request[0], hostName(host), request[1], head);
                    stream.Flush();
                }
                catch (Exception)
                {
                    // The client went away or sent no request: nothing to answer.
                }
            }
        }

        private void answer(Stream stream, string method, string host, string target, List<string> head)
        {
            // Unlike the sites it stands in for, every answer here is a file under the root. The
            // host and the whole path with its query make the file name, and a directory gives its
            // index.html.
            string file = root + "/" + host + target;
            if (Directory.Exists(file))
                file = Path.Combine(file, "index.html");
            if (method == "POST")
            {
                string expect = header(head, "Expect");
                if (expect != null && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                    write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                string length = header(head, "Content-Length");
                byte[] body = new byte[length == null ? 0 : int.Parse(length)];
                for (int read = 0; read < body.Length; )
                {
                    int n = stream.Read(body, read, body.Length - read);
                    if (n <= 0)
                        throw new IOException("The request body ended early.");
                    read += n;
                }
                // Sign-in here only checks that some form values match an account line, whatever
                // the field names. It answers from the path's file plus .ok or .fail, so a POST to
                // /login is answered from login.ok or login.fail.
                file += signedIn(host, Encoding.UTF8.GetString(body)) ? ".ok" : ".fail";
            }
            send(stream, file, method == "HEAD");
        }

        /// <summary>
        /// True when some form field holds a user of &lt;root&gt;/&lt;host&gt;/accounts and some
        /// field holds that user's password.
        /// </summary>
        private bool signedIn(string host, string form)
        {
            string accounts = Path.Combine(root, host, "accounts");
            if (!File.Exists(accounts))
                return false;
            List<string> values = new List<string>();
            foreach (string field in form.Split('&'))
                values.Add(Uri.UnescapeDataString(field.Substring(field.IndexOf('=') + 1).Replace('+', ' ')));
            foreach (string line in File.ReadAllLines(accounts))
            {
                string[] account = line.Split(' ', 2);
                if (account.Length == 2 && values.Contains(account[0]) && values.Contains(account[1]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the file: its own head (when it begins with a status line) or 200 OK, with the
        /// true Content-Length of the body; 404 when there is no such file.
        /// </summary>
        private static void send(Stream stream, string file, bool headOnly)
        {
            if (!File.Exists(file))
            {
                write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            byte[] content = File.ReadAllBytes(file);
            StringBuilder head = new StringBuilder();
            int bodyStart = 0;
            if (content.Length >= 7 && Encoding.ASCII.GetString(content, 0, 7) == "HTTP/1.")
            {
                // The head runs to the first empty line ("\n\n" or "\n\r\n"), or to the end.
                int headEnd = content.Length;
                bodyStart = content.Length;
                for (int i = 0; i < content.Length - 1; i++)
                {
                    if (content[i] != '\n')
                        continue;
                    int next = content[i + 1] == '\r' && i + 2 < content.Length ? i + 2 : i + 1;
                    if (content[next] == '\n')
                    {
                        headEnd = i;
                        bodyStart = next + 1;
                        break;
                    }
                }
                foreach (string line in Encoding.UTF8.GetString(content, 0, headEnd).Split('\n'))
                {
                    string text = line.TrimEnd('\r');
                    // The stand-in sets these two itself.
                    if (!text.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)
                        && !text.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))
                        head.Append(text).Append("\r\n");
                }
            }
            else
                head.Append("HTTP/1.1 200 OK\r\n");
            head.Append("Content-Length: ").Append(content.Length - bodyStart).Append("\r\n");
            head.Append("Connection: close\r\n\r\n");
            write(stream, head.ToString());
            if (!headOnly)
                stream.Write(content, bodyStart, content.Length - bodyStart);
        }

        /// <summary>A certificate for the host from the test CA, made once per host.</summary>
        private X509Certificate2 certificateFor(string host)
        {
            lock (certificates)
            {
                X509Certificate2 certificate;
                if (certificates.TryGetValue(host, out certificate))
                    return certificate;
                ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                CertificateRequest request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(host);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
                byte[] serial = RandomNumberGenerator.GetBytes(16);
                serial[0] &= 0x7f;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                using (X509Certificate2 issued = request.Create(ca, now.AddDays(-1), now.AddYears(1), serial))
                    certificate = issued.CopyWithPrivateKey(key);
                certificates[host] = certificate;
                return certificate;
            }
        }

        /// <summary>The host lower-cased, its port dropped.</summary>
        private static string hostName(string authority)
        {
            int colon = authority.LastIndexOf(':');
            return (colon < 0 ? authority : authority.Substring(0, colon)).ToLowerInvariant();
        }

        private static string header(List<string> head, string name)
        {
            foreach (string line in head)
                if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(name.Length + 1).Trim();
            return null;
        }

        /// <summary>The request line and header lines, up to the empty line.</summary>
        private static List<string> readHead(Stream stream)
        {
            List<string> lines = new List<string>();
            StringBuilder line = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    throw new IOException("The request ended early.");
                if (b != '\n')
                {
                    line.Append((char)b);
                    continue;
                }
                string text = line.ToString().TrimEnd('\r');
                line.Clear();
                if (text.Length == 0)
                    return lines;
                lines.Add(text);
            }
        }

        private static void write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static string resource(string name)
        {
            using (Stream stream = typeof(StandIn).Assembly.GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}

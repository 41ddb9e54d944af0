// Stand-in for the HTTPS endpoints ProcessConnectivityProbe checks: Cloudflare's trace
// (one.one.one.one /cdn-cgi/trace, answered with "ip=<caller's address>") and Google's DNS JSON API
// (dns.google /resolve, answered with a fixed JSON reply). Both names are served under one
// self-signed certificate made at start-up and, while the stand-ins run, trusted in the current
// user's Mono store (XDG_CONFIG_HOME/.mono or ~/.config/.mono, never the system store).
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Mono.Security.X509;
using Mono.Security.X509.Extensions;

namespace ZaldeVia
{
    internal sealed class TraceHttpsEndpoint
    {
        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly Mono.Security.X509.X509Certificate trusted;
        internal readonly int Port;

        internal TraceHttpsEndpoint(int port)
        {
            RSA key = new RSACryptoServiceProvider(2048);
            X509CertificateBuilder builder = new X509CertificateBuilder(3);
            byte[] serial = new byte[8];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(serial);
            serial[0] &= 0x7f;
            builder.SerialNumber = serial;
            builder.IssuerName = builder.SubjectName = "CN=ZaldeVia probe stand-in";
            builder.NotBefore = DateTime.UtcNow.AddDays(-1);
            builder.NotAfter = DateTime.UtcNow.AddDays(7);
            builder.SubjectPublicKey = key;
            builder.Hash = "SHA256";
            // The probe validates against the host names, not the IP it connects to.
            builder.Extensions.Add(new SubjectAltNameExtension(null, new string[] { "one.one.one.one", "dns.google" }, null, null));
            BasicConstraintsExtension constraints = new BasicConstraintsExtension();
            constraints.CertificateAuthority = true;
            builder.Extensions.Add(constraints);
            byte[] der = builder.Sign(key);
            trusted = new Mono.Security.X509.X509Certificate(der);
            // SslStream needs the certificate together with its private key, which Mono takes from
            // a PKCS#12 blob.
            PKCS12 pfx = new PKCS12();
            pfx.Password = "stand-in";
            pfx.AddCertificate(trusted);
            pfx.AddPkcs8ShroudedKeyBag(key);
            certificate = new X509Certificate2(pfx.GetBytes(), "stand-in", X509KeyStorageFlags.Exportable);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true, Name = "https" }.Start();
        }

        // Called once every stand-in listens, so a port already taken leaves no certificate behind.
        internal void Trust()
        {
            // Mono's TLS (btls) reads the hashed "new-certs" store; the older store serves the
            // managed X509Chain.
            X509StoreManager.NewCurrentUser.TrustedRoot.Import(trusted);
            X509StoreManager.CurrentUser.TrustedRoot.Import(trusted);
        }

        internal void Untrust()
        {
            X509StoreManager.NewCurrentUser.TrustedRoot.Remove(trusted);
            X509StoreManager.CurrentUser.TrustedRoot.Remove(trusted);
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Answer(client)) { IsBackground = true }.Start();
            }
        }

        private void Answer(TcpClient client)
        {
            try
            {
                using (client)
                using (SslStream tls = new SslStream(client.GetStream(), false))
                {
                    client.ReceiveTimeout = client.SendTimeout = 5000;
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    string head = ReadHead(tls);
                    string[] request = head.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                    string path = request.Length == 3 && request[0] == "GET" ? request[1] : "";
                    string status = "200 OK", type = "text/plain", body;
                    if (path == "/cdn-cgi/trace")
                    {
                        // The caller's address as this side sees it, like the real trace reports
                        // the exit address.
                        body = "fl=stand-in\nh=one.one.one.one\nip=" + ((IPEndPoint)client.Client.RemoteEndPoint).Address + "\nts=" + (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "\nvisit_scheme=https\nhttp=http/1.1\ntls=TLSv1.2\n";
                    }
                    else if (path.StartsWith("/resolve?", StringComparison.Ordinal))
                    {
                        type = "application/json";
                        body = "{\"Status\":0,\"TC\":false,\"RD\":true,\"RA\":true,\"AD\":false,\"CD\":false,\"Question\":[{\"name\":\"example.com.\",\"type\":1}],\"Answer\":[{\"name\":\"example.com.\",\"type\":1,\"TTL\":60,\"data\":\"127.0.0.1\"}]}";
                    }
                    else
                    {
                        status = "404 Not Found";
                        body = "not found\n";
                    }
                    byte[] content = Encoding.ASCII.GetBytes(body);
                    byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    tls.Write(header, 0, header.Length);
                    tls.Write(content, 0, content.Length);
                    tls.Flush();
                }
            }
            catch (Exception error)
            {
                // One broken client must not stop the endpoint; the cause is shown for whoever runs it.
                Console.Error.WriteLine("https stand-in: " + error.GetType().Name + ": " + error.Message);
            }
        }

        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            int next;
            // Request headers end at the blank line; 8 KiB is far more than a probe sends.
            while (head.Length < 8192 && (next = stream.ReadByte()) >= 0)
            {
                head.Append((char)next);
                if (head.Length >= 4 && head[head.Length - 1] == '\n' && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
            }
            return head.ToString();
        }
    }
}

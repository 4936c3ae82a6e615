// Stand-in for a TORRILIO storage system's XCLI service (not the real system): it speaks XCLI over
// TLS on a loopback address, and plain on port 7777 of the same address, and answers from one small
// XML file that describes one system, and from the state that the commands change.
// Start: XcliServer <system.xml> <address>[:port]
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace XcliServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: XcliServer <system.xml> <address>[:port]");
                return 1;
            }
            StorageSystem system = new StorageSystem(args[0]);
            string[] endpoint = args[1].Split(':');
            int port = endpoint.Length > 1 ? int.Parse(endpoint[1]) : 7778;
            X509Certificate2 certificate = SelfSignedCertificate();
            TcpListener listener = new TcpListener(IPAddress.Parse(endpoint[0]), port);
            TcpListener plainListener = new TcpListener(IPAddress.Parse(endpoint[0]), 7777);
            listener.Start();
            plainListener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint + " and, without TLS, on " + plainListener.LocalEndpoint);
            Task.Run(() => Accept(plainListener, null, system));
            Accept(listener, certificate, system);
            return 0;
        }

        /// <summary>
        /// Serves each connection of the listener, over TLS where a certificate is given.
        /// </summary>
        private static void Accept(TcpListener listener, X509Certificate2 certificate, StorageSystem system)
        {
            while (true)
            {
                TcpClient connection = listener.AcceptTcpClient();
                Task.Run(() => Serve(connection, certificate, system));
            }
        }

        private static X509Certificate2 SelfSignedCertificate()
        {
            using RSA key = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=xcli-stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        /// <summary>
        /// One session a connection (a TLS session where a certificate is given), one request after
        /// another; a request ends where what was read parses as XML.
        /// </summary>
        private static void Serve(TcpClient connection, X509Certificate2 certificate, StorageSystem system)
        {
            using (connection)
            using (Stream stream = certificate == null ? connection.GetStream() : new SslStream(connection.GetStream()))
            {
                try
                {
                    (stream as SslStream)?.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    byte[] buffer = new byte[4096];
                    StringBuilder request = new StringBuilder();
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        request.Append(Encoding.ASCII.GetString(buffer, 0, read));
                        XmlDocument document = new XmlDocument();
                        try
                        {
                            document.LoadXml(request.ToString());
                        }
                        catch (XmlException)
                        {
                            continue;
                        }
                        request.Clear();
                        string reply;
                        lock (system)
                        {
                            reply = system.Answer(document.DocumentElement);
                        }
                        byte[] replyBytes = Encoding.ASCII.GetBytes(reply);
                        stream.Write(replyBytes, 0, replyBytes.Length);
                        stream.Flush();
                    }
                }
                catch (Exception e) when (e is System.IO.IOException || e is AuthenticationException)
                {
                    // The client went away.
                }
            }
        }
    }
}

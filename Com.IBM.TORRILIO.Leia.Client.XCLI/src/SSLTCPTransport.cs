/*
 * Sends XCLI commands over TLS by wrapping each TCP connection in an SslStream, using port 7778
 * when an address gives no port. It overrides only the per-server send and keeps its own pool and
 * cleanup, separate from the base class's private ones, so the base NetworkStream pool stays empty
 * for this type. Retry, failover and reply reading come from the base class, which is handed the
 * SslStream.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using log4net;
using System.Collections.Generic;


namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
    public class SSLTCPTransport : TCPTransport
    {
        /// <summary>
        /// The base constructor reads this while parsing address strings, before this class's
        /// fields are initialised. That works because the override returns a constant.
        /// </summary>
        public override int DEFAULT_XCLI_PORT
        {
            get
            {
                return 7778;
            }
        }
        /// <summary>
        /// Holds one authenticated stream per endpoint, reused while session mode is on.
        /// </summary>
        private Dictionary<IPEndPoint, SslStream> networkStreamsPool = new Dictionary<IPEndPoint, SslStream>();

        public SSLTCPTransport(List<string> aServers): base(aServers)
        {   
            
        }

        public SSLTCPTransport(List<IPEndPoint> aServers): base(aServers)
        {
           

        }

        public static bool DummySSLValidator(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// This method has the same signature as the base method, so it hides rather than overrides
        /// it, and calls from this class reach this version. A pooled stream is reused only while
        /// IsAuthenticated is true. Otherwise a new connection is opened, handshaken and stored,
        /// replacing any earlier entry for that endpoint.
        /// </summary>
        protected SslStream GetNetworkStreamFromPool(IPEndPoint aServer, int timeout)
        {
            SslStream currentNetworkStream = null;

            if (networkStreamsPool.ContainsKey(aServer) && networkStreamsPool[aServer].IsAuthenticated)
            {
                logger.Debug("Found connection in stream pool");
                return networkStreamsPool[aServer];
            }

            TcpClient tcpClient = connectToSingleServer(aServer, timeout);

            currentNetworkStream = new SslStream(
                tcpClient.GetStream(),
                false,
                new RemoteCertificateValidationCallback(DummySSLValidator));

            X509Certificate2Collection certificatesCollection = new X509Certificate2Collection();
            
         // Authenticate to SSL server using .NET implementation
            currentNetworkStream.AuthenticateAsClient(
                "",
                certificatesCollection,

                SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                false);

            logger.Debug("Adding new stream to streampool...");
            networkStreamsPool[aServer] = currentNetworkStream;

            return currentNetworkStream;
        }

 
        /// <summary>
        /// With session mode off, the pool is emptied first and the one-shot stream is closed after
        /// the reply, so that connection does not outlive the call.
        /// </summary>
        protected override string sendCommandToSingleAserver(IPEndPoint aServer, string raw_xml, int timeout)
        {
            SslStream currentNetworkStream = null;
            string response = null;

            if (SessionMode)
            {

                logger.Debug("Session mode is SET, trying to use a connection from pool");
                currentNetworkStream = GetNetworkStreamFromPool(aServer, timeout);
                response = sendCommandToStream(currentNetworkStream, raw_xml);

            }
            else
            {

                cleanSessionMode();  // removing all connections from pool
                TcpClient tcpClient = connectToSingleServer(aServer, timeout);
                currentNetworkStream = new SslStream(
                    tcpClient.GetStream(),
                    false,
                    new RemoteCertificateValidationCallback(DummySSLValidator));

                X509Certificate2Collection certificatesCollection = new X509Certificate2Collection();

                // Authenticate to SSL server using .NET implementation
                currentNetworkStream.AuthenticateAsClient(
                    "",
                    certificatesCollection,
                    SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12,
                    false);

                response = sendCommandToStream(currentNetworkStream, raw_xml);

                currentNetworkStream.Close();
                tcpClient.Close();
            }

            return response;
        }


        /// <summary>
        /// Closes each pooled SslStream, created with leaveInnerStreamOpen false so its inner
        /// stream closes too, then clears the map.
        /// </summary>
        private void cleanSessionMode()
        {
            Dictionary<IPEndPoint, SslStream>.ValueCollection streamCollection = networkStreamsPool.Values;
            foreach (SslStream stream in streamCollection)
            {
                stream.Close();
            }
            networkStreamsPool.Clear();
        }


    }



}

/*
 * Sends XCLI XML commands to a list of management servers over plain TCP and returns a validated
 * Response, failing over between servers and repeating whole rounds. Each try goes through
 * sendCommandToSingleAserver, which either reuses a pooled stream per endpoint or opens a one-shot
 * connection. sendCommandToStream writes the request and reads until the reply parses as XML.
 * Shared state is the server list, the active server, the timeout and sessionMode, which the retry
 * loop clears after an unexpected error and sets after a successful exchange. Both constructors
 * end in Initialize so that state is ready before any send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using log4net;
using System.Text.RegularExpressions;

namespace Com.IBM.TORRILIO.Leia.Client.XCLI
{
    public class TCPTransport : IXCLITransport
    {
        /// <summary>
        /// This value is in milliseconds. Initialize copies it into TcpTimeout, which becomes the
        /// send and receive timeout of each new connection.
        /// </summary>
        public const int DEFAULT_SOCKET_TIMEOUT = 30 * 1000;
        /// <summary>
        /// This counts full passes over the server list, not attempts per server: with 2 servers,
        /// up to 6 sends are made.
        /// </summary>
        public const int SERVER_RETRY_COUNT = 3;
        /// <summary>
        /// When true, sends reuse pooled connections. The retry loop sets it false after an
        /// unexpected error so the next try starts on a fresh connection with an emptied pool.
        /// </summary>
        public bool sessionMode = true;
        public bool SessionMode
        {
            get
            {
                return sessionMode;
            }
            set
            {
                sessionMode =  value;
            }
        }

        /// <summary>
        /// Holds one open stream per endpoint for session mode. Only GetNetworkStreamFromPool adds
        /// to it, and cleanSessionMode empties it.
        /// </summary>
        private Dictionary<IPEndPoint, NetworkStream> networkStreamsPool = new Dictionary<IPEndPoint, NetworkStream>();
        /// <summary>
        /// This is the pause in milliseconds between writing a request and starting to read the
        /// reply.
        /// </summary>
        public const int MS_DELAY_BETWEEN_RX_TO_TX = 10;
        protected readonly ILog logger;
        private int tcpTimeout;
        /// <summary>
        /// The TLS transport overrides this. The virtual call runs inside the constructor through
        /// GetAServerPortFromString.
        /// </summary>
        public virtual int DEFAULT_XCLI_PORT
        {
            get
            {
                return 7777;
            }
        }
        /// <summary>
        /// This server is tried first on every pass. It is set only from elements of aServers.
        /// </summary>
        protected IPEndPoint activeAServer;

        /// <summary>
        /// The IPEndPoint constructor keeps the caller's list itself, so AddAserver also changes
        /// that list.
        /// </summary>
        internal List<IPEndPoint> aServers;

        public List<IPEndPoint> AServers
        {
            get { return aServers; }
        }

        public IPEndPoint ActiveAServer
        {
            get { return activeAServer; }
        }

        public int TcpTimeout
        {
            get
            {
                return this.tcpTimeout;
            }
            set
            {
                this.tcpTimeout = value;
            }
        }


        /// <summary>
        /// Takes the text after the first colon as the port: "mgmt1:9000" gives 9000 and "mgmt1"
        /// gives DEFAULT_XCLI_PORT. A non-numeric port makes Convert.ToInt32 throw FormatException,
        /// which the constructor does not catch.
        /// </summary>
        protected int GetAServerPortFromString(string aServer)
        {
            const int aServerPortIndex = 1;
            string[] aServerAddressInfo = aServer.Split(':');
            int aServerPort;

            if (aServerAddressInfo.Length < 2)
            {
                aServerPort = DEFAULT_XCLI_PORT;
            }
            else
            {
                aServerPort = Convert.ToInt32(aServerAddressInfo[aServerPortIndex]);
            }
            return aServerPort;
        }

        public TCPTransport(List<string> aServers)
        {
            System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12);
            logger = LogManager.GetLogger(GetType());
            logger.Debug("Creating Transport...");
            IPAddress aServerIP;
            
            logger.Debug("Adding aServers...");
            this.aServers = new List<IPEndPoint>();
            foreach (string aServer in aServers)
            {
                logger.Debug("Int32 aServerPort complete");

                string[] aServerAddressInfo = aServer.Split(':');
                logger.Debug("aServer.Split(':') complete");

                string aServerAddressHostname = aServerAddressInfo[0];
                logger.Debug("aServerAddressInfo[0] complete");
                
                int aServerPort = GetAServerPortFromString(aServer);
                logger.Debug("GetAServerPortFromString complete");

                try
                {    
                    // Only the first resolved address is kept. A resolution failure raises
                    // SocketException, which is rethrown below as XCLIBaseException, so
                    // construction stops at the first bad hostname.
                    aServerIP = Dns.GetHostAddresses(aServerAddressHostname)[0];
                    logger.Debug("Dns.GetHostAddresses complete");

                    IPEndPoint aServerAddress = new IPEndPoint(aServerIP, aServerPort);
                    logger.Debug("IPEndPoint aServerAddress = new IPEndPoint(aServerIP, aServerPort) complete");

                    logger.Debug(string.Format("Adding aServer:{0}:{1}", aServerAddress.Address.ToString(), aServerAddress.Port)); 
                    this.aServers.Add(aServerAddress);
                }
                catch (SocketException e)
                {
                    logger.Warn("Error resolving Management Address Hostname\n" + e.Message);
                    throw new XCLIBaseException("Invalid Management Addresses Supplied", e);
                }

            }
            // This is reached only with an empty input list, since any failed entry has already
            // thrown.
            if (this.aServers.Count == 0)
            {
                throw new XCLIBaseException("Invalid Management Addresses Supplied");
            }

            Initialize();
        }

        public void AddAserver(IPEndPoint aServer)
        {
            System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12);
            logger.Debug(string.Format("Adding aServer:{0}:{1}", aServer.Address.ToString(), aServer.Port));
            // Duplicates are detected by address and port, so adding an equal endpoint twice keeps
            // one entry. The active server is left unchanged.
            if (!aServers.Exists(match => { return (match.Address.Equals(aServer.Address) && match.Port == aServer.Port); }))
            {
                aServers.Add(aServer);
            }
        }
            
        /// <summary>
        /// Serves as the end-of-reply test: the reply counts as complete once the accumulated text
        /// parses as one XML document.
        /// </summary>
        private bool IsValidXML(string xmlFragmentString)
        {
            XmlDocument xml = new XmlDocument();
            try
            {
                xml.LoadXml(xmlFragmentString);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        public TCPTransport(List<IPEndPoint> aServers)
        {
            System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12);
            logger = LogManager.GetLogger(GetType());
            logger.Debug("Creating Transport...");

            StringBuilder logString = new StringBuilder();
            foreach (IPEndPoint aServer in aServers )
            {
                logString.Append("\n");
                logString.Append(aServer.ToString());
            }
            logger.Debug("Using predefined aServers:" + logString.ToString());

            this.aServers = aServers;
            if (this.aServers.Count == 0)
            {
                throw new XCLIBaseException("Invalid Management Addresses Supplied");
            }

            Initialize();
        }

        /// <summary>
        /// The TcpClient constructor connects synchronously and throws SocketException when the
        /// server is unreachable, which the retry loop treats as a per-server failure. The timeout
        /// applies only to later reads and writes.
        /// </summary>
        protected TcpClient connectToSingleServer(IPEndPoint aServer, int timeout)
        {
            System.Net.ServicePointManager.SecurityProtocol = (System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12);
            logger.Debug("Connecting to aServer:" + aServer.ToString());
            TcpClient tcpClient = new TcpClient(aServer.Address.ToString(), aServer.Port);
            logger.Debug("Connected.");
            logger.Debug("Setting socket timeout to:" + timeout + " ms");
            tcpClient.ReceiveTimeout = timeout;
            tcpClient.SendTimeout = timeout;

            return tcpClient;
        }

        /// <summary>
        /// A pooled stream is reused while CanRead is true, which stays true even if the server has
        /// closed its side. Such a stream then fails in sendCommandToStream, and the retry loop
        /// turns session mode off so the next try replaces it.
        /// </summary>
        protected NetworkStream GetNetworkStreamFromPool(IPEndPoint aServer, int timeout)
        {
            NetworkStream currentNetworkStream = null;

            if (networkStreamsPool.ContainsKey(aServer) && networkStreamsPool[aServer].CanRead )
            {
                logger.Debug("Found connection in stream pool");
                currentNetworkStream = networkStreamsPool[aServer];
                return currentNetworkStream;
            }

            TcpClient tcpClient = connectToSingleServer(aServer,timeout);
            currentNetworkStream = tcpClient.GetStream();

            logger.Debug("Adding new stream to streampool...");
            networkStreamsPool[aServer] = currentNetworkStream;

            return currentNetworkStream;
        }

        /// <summary>
        /// The non-session path closes every pooled stream before connecting, so turning session
        /// mode off also drops connections to other servers.
        /// </summary>
        protected virtual string sendCommandToSingleAserver(IPEndPoint aServer, string raw_xml, int timeout)
        {
            NetworkStream currentNetworkStream = null;
            string response = null;

            if (SessionMode)
            {

                logger.Debug("Session mode is SET, trying to use a connection from pool");
                currentNetworkStream = GetNetworkStreamFromPool(aServer, timeout);

                logger.Debug("Sending to server:" + aServer);
                response = sendCommandToStream(currentNetworkStream, raw_xml);

            }
            else
            {

                cleanSessionMode();  // removing all connections from pool
                TcpClient tcpClient = connectToSingleServer(aServer, timeout);
                currentNetworkStream = tcpClient.GetStream();
                response = sendCommandToStream(currentNetworkStream, raw_xml);
                
                currentNetworkStream.Close();
                tcpClient.Close();
            }

            return response;

        }

        private void cleanSessionMode()
        {
            Dictionary<IPEndPoint, NetworkStream>.ValueCollection streamCollection = networkStreamsPool.Values;
            foreach (NetworkStream stream in streamCollection)
            {
                stream.Close();
            } 
            networkStreamsPool.Clear();
        }

        /// <summary>
        /// Only the logged copy has the password option removed; the bytes sent still include it.
        /// </summary>
        protected string sendCommandToStream(Stream stream, string raw_xml)
        {
            string strResponse = String.Empty;
            // ASCII encoding turns any non-ASCII character into '?', both on the way out and when
            // decoding the reply.
            Byte[] requestBuffer = Encoding.ASCII.GetBytes(raw_xml);

            //remove the password from the log
            const string passwrdPtrn = "<option\\s+name=\"password\"\\s+value=\".+?\"\\s+/>";             
            Regex passwrdRgx = new Regex(passwrdPtrn);  
            string raw_xmlForLog = passwrdRgx.Replace(raw_xml, "");

            logger.Debug("Sending xml responseBuffer...\n------------\n" + raw_xmlForLog + "\n\n");
            stream.Write(requestBuffer, 0, requestBuffer.Length);
            stream.Flush();
            
            Thread.Sleep(MS_DELAY_BETWEEN_RX_TO_TX);
            
            int rxBytes = 0;
            int totalRxBytes = 0;
            int receiveBufferLength = 2048;
            logger.Debug("Receiving response responseBuffer...");
            // Reads in 2048-byte chunks and re-parses the whole accumulated text after each one.
            // For example, a 5000-byte reply arriving as 2048, 2048 and 904 bytes is parsed three
            // times and fails twice. A read timeout throws IOException out of this loop.
            do
            {
                Byte[] responseBuffer = new Byte[receiveBufferLength];
                rxBytes = stream.Read(responseBuffer, 0, responseBuffer.Length);
                // A zero-byte read means the peer closed the connection. Without this check, a
                // truncated reply would never parse and the loop would not end.
                if (rxBytes == 0)
                {
                    throw new IOException("Connection closed before a complete response was received");
                }
                totalRxBytes += rxBytes;
                strResponse += Encoding.ASCII.GetString(responseBuffer, 0, rxBytes);
                logger.Debug("Received " + rxBytes.ToString() + " Bytes");
            }
            while (IsValidXML(strResponse) == false);

            logger.Debug("Done Reading response,received total response of " + totalRxBytes.ToString() + " Bytes");
            logger.Debug("Raw Response:\n------------\n" + strResponse + "\n\n");
            return strResponse;
        }


        public BaseResponse sendCommand(string raw_xml)
        {
            logger.Debug("Sending Command...");
            return iterateSendUntilSuccess(raw_xml, SERVER_RETRY_COUNT);
        }


        /// <summary>
        /// Yields the active server first, then the others in list order. The != test compares
        /// references, which matches because the active server is always taken from the list.
        /// </summary>
        protected IEnumerable<IPEndPoint> AserversEnumeratorWithActiveFirst()
        {
            yield return ActiveAServer;
            foreach (IPEndPoint aServer in AServers)
            {
                if (aServer != ActiveAServer)
                    yield return aServer;
            }
        }

        /// <summary>
        /// Requires a non-empty AServers, which both constructors check before calling this.
        /// </summary>
        void Initialize()
        {
            logger.Info("Initializing...");
            TcpTimeout = DEFAULT_SOCKET_TIMEOUT;
            activeAServer = AServers[0];
            logger.Debug("Setting default aServer:" + ActiveAServer);
        }

        /// <summary>
        /// Example with servers A (active) and B: A throws SocketException and B returns a good
        /// reply, so B becomes active and the next command goes to B first. If every server fails
        /// in all maxRetries rounds, the last exception caught is rethrown.
        /// </summary>
        protected Response iterateSendUntilSuccess(string raw_xml, int maxRetries)
        {
            Response response;
            int tries = 0;
            Exception lastException = null;


            logger.Debug("Iterating send between management servers");
            while (tries < maxRetries)
            {
                foreach (IPEndPoint aServer in AserversEnumeratorWithActiveFirst())
                {
                    try
                    {
                        string responseBuffer = sendCommandToSingleAserver(aServer, raw_xml, TcpTimeout);
                        // This is set before the Response is built, so even a reply rejected as a
                        // transport failure leaves session mode on and the pooled stream in use.
                        sessionMode = true;
                        // The constructor validates the reply and may throw either of the XCLI
                        // exceptions handled below.
                        response = new Response(responseBuffer);
                        if (!aServer.Equals(ActiveAServer))
                        {
                            activeAServer = aServer;
                            logger.Debug("Setting new active manager to:" + ActiveAServer.ToString());
                        }
                        return response;
                    }
                    catch (SocketException e)
                    {
                        lastException = e;
                        logger.Warn("Failed to connect to management server:" + aServer + "\n" + e.Message);

                    }
                    catch (XCLITransportException e)
                    {
                        lastException = e;
                        logger.Debug("Delivery failed on Management server:" + aServer + "\n" + e.Message);
                    }
                    catch (XCLICommandExecutionException e)
                    {
                        // The server ran the command, so it is not sent again.
                        logger.Debug("XCLI command failed to execute:\n" + e.Message);
                        throw;
                    }
                    catch (Exception e)
                    {
                        lastException = e;
                        logger.Debug("Other error while communicating with Management server:" + aServer + "\n" + e.Message);
                        
                        // This branch covers IOException from reads, timeouts and TLS errors.
                        // Turning session mode off makes the next attempt clear the pool and open
                        // a fresh connection.
                        sessionMode = false;
                    }
                }

                logger.Debug("Requests failed on all servers");
                tries++;
            }

            throw lastException;
        }
    }
}

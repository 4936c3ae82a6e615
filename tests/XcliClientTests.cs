using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using Com.IBM.TORRILIO.Leia.Client.XCLI;
using Xunit;

namespace TORRILIO.Tests
{
    public class XcliClientTests
    {
        [Fact]
        public void ClientInitializesFromEachStandInSystem()
        {
            using (new XcliStandIn(XcliStandIn.Data("system1.xml"), "127.0.0.1"))
            using (new XcliStandIn(XcliStandIn.Data("system2.xml"), "127.0.0.2"))
            {
                P10Client alpha = P10Client.instantiateOverTCP("127.0.0.1", "admin", "adminpw");
                Assert.Equal("1300001", alpha.MachineSerial);
                Assert.Equal("alpha", alpha.SystemName);
                Assert.Equal("12.3.0", alpha.SystemVersion);
                Assert.Equal("2810-214-1300001", alpha.MachineLongId);
                // The client's transport holds one endpoint, the system's address on port 7778.
                Assert.Equal("127.0.0.1:7778", Assert.Single(alpha.Transport.AServers).ToString());
                Assert.Equal(new[] { "gamma" }, alpha.OLVM_Targets);

                // Below 11.3 the client asks for no OLVM entries.
                P10Client beta = P10Client.instantiateOverTCP("127.0.0.2", "admin", "betapw");
                Assert.Equal("1300002", beta.MachineSerial);
                Assert.Equal("beta", beta.SystemName);
                Assert.Empty(beta.OLVM_Targets);
            }
        }

        [Fact]
        public void ACommandTheSystemRefusesIsSentOnlyOnce()
        {
            using (new XcliStandIn(XcliStandIn.Data("system1.xml"), "127.0.0.1"))
            {
                CountingTransport transport = new CountingTransport("127.0.0.1");
                // Built on the counting transport instead of through instantiateOverTCP, so every
                // send goes through the override.
                P10Client client = new P10Client(transport, "admin", "adminpw");
                StringDictionary volumeArgs = new StringDictionary();
                volumeArgs.Add("vol", "missing");
                Assert.Throws<XCLICommandExecutionException>(() => client.RunCommand("vol_delete", volumeArgs));
                // A single send means the refused command was not retried.
                Assert.Equal(1, transport.Sent);
            }
        }

        private class CountingTransport : SSLTCPTransport
        {
            public int Sent;

            public CountingTransport(string address) : base(new List<string> { address }) { }

            /// <summary>
            /// Counts each attempt before calling the base, so a send that throws is still counted,
            /// then passes the command on unchanged.
            /// </summary>
            protected override string sendCommandToSingleAserver(IPEndPoint aServer, string raw_xml, int timeout)
            {
                Sent++;
                return base.sendCommandToSingleAserver(aServer, raw_xml, timeout);
            }
        }

        [Fact]
        public void P9ClientReachesASystemWithoutAccountsOverPlainTcp()
        {
            using (new XcliStandIn(XcliStandIn.Data("system9.xml"), "127.0.0.13"))
            {
                // P9Client takes a list of addresses and no credentials.
                P9Client client = P9Client.instantiateOverTCP(new List<string> { "127.0.0.13" });
                Assert.Equal("9.2.4", client.SystemVersion);
                Assert.Equal("1300009", client.MachineSerial);
                // The result is XML; the XPath reads the value attribute of the first address
                // element.
                Assert.Equal("127.0.0.13", client.RunCommand("ipinterface_list").ResultXMLElement.SelectSingleNode("//address/@value").Value);
            }
        }
    }
}

/*
 * Answers UDP discovery pings on the first server port. The constructor builds the reply once,
 * from the machine name, the local IPv4 address and a list of URLs made from the host names and
 * that address. It then starts an asynchronous receive loop. Each ping is read as a
 * ServiceClientInfo, and the reply goes from a fresh socket to the sender's address on the port
 * named in the ping. Close disposes the listening client, which ends the loop. The static helpers
 * also supply the welcome page's address list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Linq;


namespace BxServiceBroker
{
    public class DiscoveryServer
    {
        protected string myServerName;
        protected string myEndpointAddress;
        protected string   myEndpointHostname;
        protected string   myServices;
        protected UdpClient myUdpClient;

        public static List<string>  GetLocalAddressesAndNames (int port, bool https)
        {
            var ipAdr = DiscoveryCommon.GetCurrentIPAddress();

            var sIPAddress = ipAdr.ToString();

            var entry = Dns.GetHostEntry("LocalHost");
            string hostname = entry.HostName;

            string localhostFQDN = GetLocalhostFQDN();

            var http = https ? "https://" : "http://";

            var hosts = new List<string>();

            if (localhostFQDN != hostname)
                hosts.Add(string.Format("{0}{1}:{2}/", http, hostname, port.ToString()));   
            hosts.Add(string.Format("{0}{1}:{2}/", http, localhostFQDN, port.ToString()));          
            hosts.Add(string.Format("{0}{1}:{2}/", http, sIPAddress, port.ToString()));

            return hosts;
        }

        /// <summary>
        /// Listening starts inside the constructor, so a bind failure throws to the caller. Main
        /// catches it and continues without discovery.
        /// </summary>
        public DiscoveryServer(string servername, int port, bool https)
        {
            var ipAdr = DiscoveryCommon.GetCurrentIPAddress();

            myEndpointAddress = ipAdr.ToString();

            myServerName = servername;

            var entry = Dns.GetHostEntry("LocalHost");
            string  hostname = entry.HostName;

            string localhostFQDN = GetLocalhostFQDN ();

             var http = https ? "https://" : "http://";

            var hosts = new List<string>();

            if (localhostFQDN != hostname)
                hosts.Add(string.Format("{0}{1}:{2}/", http, hostname, port.ToString()));   
            hosts.Add(string.Format("{0}{1}:{2}/", http, localhostFQDN, port.ToString()));          
            hosts.Add(string.Format("{0}{1}:{2}/", http, myEndpointAddress, port.ToString()));
            // Clients receive all candidate URLs in one space-separated string and can try each
            // one.
            myEndpointHostname = string.Join(" ", hosts.ToArray());

            // A fixed value sent as the Services field of every reply.
            myServices = "DUMMY1.0";
            ListenUDP();
        }

        public void Close()
        {
            // Disposing the client completes the pending receive with ObjectDisposedException,
            // which ReceiveCallback treats as the end of the loop.
            myUdpClient.Close();
        }

        /// <summary>
        /// Appends the domain unless the host name already ends with it, compared
        /// case-insensitively. For example, "srv" with domain "corp.example" gives
        /// "srv.corp.example", while "SRV.CORP.EXAMPLE" is kept as is. Without a domain the bare
        /// host name is returned, and if GetHostName throws, "localhost" is returned.
        /// </summary>
        public static string GetLocalhostFQDN()
        {
            string domainName=string.Empty;
            try
            {
                domainName = System.Net.NetworkInformation
                .IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception)
            {
            }
            string hostName = "localhost";
            try
            {
                hostName = System.Net.Dns.GetHostName();
                if (!String.IsNullOrEmpty(domainName))
                {
                    if (!hostName.ToLowerInvariant().EndsWith("." + domainName.ToLowerInvariant()))
                    {
                        hostName = hostName + "." + domainName;
                    }
                }
            }
            catch (Exception)
            {
            }
            return hostName;
        }

        /// <summary>
        /// Receiving part of the server.
        /// When a datagram arrives, response with the server name and services.
        /// </summary>
        private void ListenUDP()
        {
            IPAddress ip = IPAddress.Any;
            IPEndPoint localEndpoint = new System.Net.IPEndPoint(ip, DiscoveryCommon.ServerUDPPorts[0]);

            UdpClient udpClient = new UdpClient();

            // ReuseAddress and ExclusiveAddressUse must be set before Bind, so other sockets can
            // share the discovery port.
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udpClient.ExclusiveAddressUse = false;
            try
            {
                udpClient.Client.Bind(localEndpoint);
            }
            catch (Exception)
            {
                udpClient.Close();
                throw;
            }

            DiscoveryCommon.UdpState localRcvState = new DiscoveryCommon.UdpState(localEndpoint, udpClient);

            // The first receive is started here; every later one is started by ReceiveCallback.
            udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), localRcvState);

            myUdpClient = udpClient;
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            DiscoveryCommon.UdpState state = (DiscoveryCommon.UdpState)ar.AsyncState;
            UdpClient u = state.UdpClient;

            try
            {
                var e = state.EndPoint;

                // EndReceive overwrites e with the sender's endpoint, whose address becomes the
                // reply target.
                byte[] receiveBytes = u.EndReceive(ar, ref e);
                 
                DiscoveryCommon.ServiceClientInfo clientPing = DiscoveryCommon.DeserializeObject<DiscoveryCommon.ServiceClientInfo>(receiveBytes);

                if (clientPing != null)
                {
                    Debug.WriteLine("Discovery ping from: {0}:{1}", clientPing.IPAddress, clientPing.Port);

                    SendServerPingBack(clientPing, e.Address);
                }
            }
            catch (ObjectDisposedException)
            {
                // The client was closed by Close, so no further receive is started.
                return;
            }
            catch (Exception x)
            {
            }

            // Runs after a handled ping and after any other exception, such as a malformed
            // datagram, so one bad packet does not stop the listener.
            try
            {
                u.BeginReceive(new AsyncCallback(ReceiveCallback), state);
            }
            catch (ObjectDisposedException)
            {
            }
        }


        /// <summary>
        /// Sending part of the server.
        /// When a datagram arrives, response with the server name and services.
        /// </summary>
        /// <param name="client"></param>


        private void SendServerPingBack(DiscoveryCommon.ServiceClientInfo client, IPAddress senderAddress)
        {
            IPEndPoint replyEndPoint;

            byte[] responseBytes;

            using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                replyEndPoint = new IPEndPoint(senderAddress, client.Port);

                responseBytes = DiscoveryCommon.SerializeObject<DiscoveryCommon.ServiceInfo>(new DiscoveryCommon.ServiceInfo(myServerName, myEndpointAddress, myServices, myEndpointHostname));



                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);



                s.SendTo(responseBytes, replyEndPoint);

                s.Close();
            }
        }
    }
}

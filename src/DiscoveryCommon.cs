/*
 * Holds what the discovery server shares with its clients. Messages are JSON text sent as UTF-8
 * bytes, with ServiceClientInfo as the ping and ServiceInfo as the reply. The file also defines
 * the UDP ports, a holder that carries socket state through asynchronous receives, and a lookup
 * for the machine's IPv4 address.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Newtonsoft.Json;

using System.IO;
using System.Text;


namespace BxServiceBroker
{
    public class DiscoveryCommon
    {
        /// <summary>
        /// The server binds only ServerUDPPorts[0].
        /// </summary>
        public static int[] ServerUDPPorts = { 50231, 50232, 53333 };
        public static int[] ClientUDPPorts = { 51231, 51232, 51333 };

        #region serialization/deserialization

        /// <summary>
        /// Serialize an Object object to a byte[] array.
        /// </summary>
        /// <param name="objectToSerialize"></param>
        /// <returns></returns>

        public static byte[] SerializeObject<T>(T objectToSerialize) where T : class
        {
            // Writes JSON text into a StringWriter first, then encodes it as UTF-8. GetBytes adds
            // no byte-order mark, and a null object becomes the text "null".
            JsonSerializer  serializer = new JsonSerializer();

            System.IO.StringWriter   textWriter = new StringWriter();

            JsonTextWriter jsonWriter = new JsonTextWriter(textWriter);

            serializer.Serialize(jsonWriter, objectToSerialize);

            return Encoding.UTF8.GetBytes( textWriter.ToString() );
        }

        /// <summary>
        /// Deserialize a byte[] array to an Object.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>

        public static T DeserializeObject<T>(byte[] data) where T : class
        {
            // The bytes must be UTF-8 JSON. The text "null" yields null, and malformed input
            // throws from the serializer, which the server's receive callback catches.
            string  readJsonString = Encoding.UTF8.GetString(data);

            var serializer = new JsonSerializer();

            var textReader = new JsonTextReader(new StringReader(readJsonString));

            return serializer.Deserialize<T>(textReader);
        }

        #endregion

        #region UDPStates

        /// <summary>
        /// Carries the endpoint and client through BeginReceive's state argument, so the callback
        /// can finish the receive and start the next one.
        /// </summary>
        public class UdpState
        {
            public IPEndPoint EndPoint;
            public UdpClient UdpClient;

            public UdpState(IPEndPoint endPoint, UdpClient udpClient)
            {
                EndPoint = endPoint;
                UdpClient = udpClient;
            }
        }

        #endregion

        #region DiscoveryDataContracts

        /// <summary>
        /// Client ping that gets sent when a service discovery is commenced on the client.
        /// </summary>


        [Serializable]
        public class ServiceClientInfo
        {
            /// <summary>
            /// Only logged by the server. The reply is sent to the datagram's actual sender
            /// address.
            /// </summary>
            public string IPAddress { get; set; }
            /// <summary>
            /// The UDP port the server sends its reply to.
            /// </summary>
            public int Port { get; set; }


            /// <summary>
            /// The parameterless constructor lets the JSON serializer create the object when
            /// reading a ping.
            /// </summary>
            public ServiceClientInfo()
            {
            }

            public ServiceClientInfo(string iPAddress, int port)
            {
                IPAddress = iPAddress;
                Port = port;
            }
        }


        /// <summary>
        /// Server response data that gets sent as a response to Client ping.
        /// </summary>


        [Serializable]
        public class ServiceInfo
        {
            public string ServiceName { get; set; } // machinename
            public string EndpointAddress { get; set; } // IP address
            public string Services { get; set; } // "BxServiceBroker"

            /// <summary>
            /// Holds the space-separated list of URLs built by DiscoveryServer, not a single host
            /// name.
            /// </summary>
            public string  EndpointHostname { get; set; } // full server name for HTTP connection(s)

            public ServiceInfo()
            {
            }

            public ServiceInfo(string serviceName, string endpointAddress, string services, string endpointHostname)
            {
                ServiceName = serviceName;
                EndpointAddress = endpointAddress;
                Services = services;
                EndpointHostname = endpointHostname;
            }
        }

        #endregion

        #region GetCurrentIpV4Address

        public static IPAddress GetCurrentIPAddress()
        {
            IPAddress[] ipAddresses = null;

            try
            {
                // On failure, ipAddresses stays null and the ".local" lookup below is tried.
                ipAddresses = Dns.GetHostAddresses(Dns.GetHostName());
            }
            catch (SocketException)
            {
            }
            
            // The fallback runs only when the first lookup threw. An empty result skips it and
            // ends in the loopback return.
            if (ipAddresses == null)
            {
                try {
                    ipAddresses = Dns.GetHostAddresses(Dns.GetHostName() + ".local");
                }
                catch (SocketException)
                {
                    return IPAddress.Loopback;
                }
            }

            // Takes the first IPv4 non-loopback address in resolver order. IPv6 addresses are
            // ignored.
            foreach (IPAddress ip in ipAddresses)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(ip))
                    return ip;
            }

            return IPAddress.Loopback;
        }

        #endregion
    }
}

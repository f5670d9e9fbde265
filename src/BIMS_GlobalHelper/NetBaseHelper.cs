using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BIMS_GlobalHelper.GHelper_NetBase
{
    public static class NetBaseHelper
    {
        /// <summary>
        /// True when an ICMP echo from ip answers within timeout ms; any failure gives false.
        /// </summary>
        public static bool PingIP(string ip, int timeout)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    return ping.Send(ip, timeout).Status == IPStatus.Success;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This machine's first IPv4 address that is not loopback, or 127.0.0.1 when it has none.
        /// </summary>
        public static string SeekIPV4()
        {
            try
            {
                foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                        return address.ToString();
                }
            }
            catch (SocketException)
            {
            }
            return IPAddress.Loopback.ToString();
        }
    }
}

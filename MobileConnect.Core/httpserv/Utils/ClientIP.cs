/*
 * Returns the remote end point's IP address as text, without the port.
 */
using System.Net.Sockets;
using System.Net;

namespace httpserv.Utils
{
    public class ClientIP
    {
        public static string getClientIP(TcpClient client)
        {
            return ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
        }
    }
}

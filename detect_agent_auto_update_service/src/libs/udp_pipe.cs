/*
 * Sends an ASCII text message as one UDP datagram to a service on the local machine at port 11077
 * and returns the reply as text. Each call opens its own socket, sends once and then waits for a
 * single reply.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace detect_agent_auto_update_service.libs
{
    public class udp_pipe
    {
        private const String ip = "127.0.0.1";
        private const int portService = 11077; // port that agent monitor (this app is client of the agent_monitor)
        public String sendToService(String ms)
        {
            // send trigger to the service process has agent
            using (Socket sck = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                IPAddress serverAddr = IPAddress.Parse(ip);
                byte[] sendbuf = Encoding.ASCII.GetBytes(ms);
                IPEndPoint ep = new IPEndPoint(serverAddr, portService);

                sck.SendTo(sendbuf, ep);
                byte[] rcv_buf = new byte[1024];
                // This blocks until a datagram arrives, because no receive timeout is set on this
                // socket.
                int bytes_receive_from_service = sck.Receive(rcv_buf);
                if (bytes_receive_from_service > 0)
                {
                    return Encoding.ASCII.GetString(rcv_buf, 0, bytes_receive_from_service);
                }
                else
                {
                    // This is reached only for a zero-length reply, and the caller then gets null.
                    return null;
                }
            }
        }
    }
}

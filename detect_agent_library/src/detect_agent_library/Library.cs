/*
 * OnStart prepares the environment and device identity, binds a UDP socket and hands it to a
 * background thread running Listen. OnStop sets the stopped flag and closes the socket, which ends
 * that thread. Listen sends back the text chosen by OnUDPReceive to each datagram's sender. The
 * socket and the flag are the only state the two threads share.
 */
using detect_agent.libs;
using detect_agent_auto_update_service;
using detect_agent_library.libs;
using detect_agent_service.libs;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace detect_agent_library {
    /// <summary>
    /// The agent run by the service: loads .env, makes or checks the device identity and answers
    /// the auto-update service's ASCII datagrams on 127.0.0.1:11077.
    /// </summary>
    public class Library {
        private const String ip = "127.0.0.1";
        private const int port = 11077;
        private Socket socket;
        /// <summary>
        /// Marked volatile so the listener thread sees the value written by OnStop.
        /// </summary>
        private volatile bool stopped;

        public void OnStart() {
            try {
                DotEnv.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".env"));
                device_identity identity = new device_identity(new libs_app());
                log.WriteToFileLog("DeviceId: " + identity.DeviceId);

                // A failure at any step, such as port 11077 already being bound, is caught below
                // and only logged, so no listener thread starts.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
                new Thread(Listen) { IsBackground = true }.Start();
                log.WriteToFileLog("Listening on UDP " + ip + ":" + port);
            } catch (Exception ex) {
                log.WriteToFileLog("Library OnStart error " + ex.Message);
            }
        }

        public void OnStop() {
            // Closing the socket ends the blocked receive, so the thread exits and the port is free.
            stopped = true;
            if (socket != null) {
                socket.Close();
            }
        }

        private void Listen() {
            byte[] buffer = new byte[1024];
            while (!stopped) {
                try {
                    // Reset on each pass so that ReceiveFrom records the current datagram's
                    // source.
                    EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    int length = socket.ReceiveFrom(buffer, ref sender);
                    UDPReceiveEventArgs e = new UDPReceiveEventArgs { Response = Encoding.ASCII.GetString(buffer, 0, length) };
                    // An empty reply datagram is what the client returns as null.
                    socket.SendTo(Encoding.ASCII.GetBytes(OnUDPReceive(this, e)), sender);
                } catch (Exception ex) {
                    // After OnStop, the exception from the closed socket is expected and is not
                    // logged.
                    if (!stopped) {
                        log.WriteToFileLog("UDP error " + ex.Message);
                    }
                }
            }
        }

        private String OnUDPReceive(object sender, UDPReceiveEventArgs e) {
            switch (e.Response) {
                case NamedPipeMessageID.GET_CURRENT_VERSION:
                    // Reports the version of the assembly that holds Library.
                    return Assembly.GetExecutingAssembly().GetName().Version.ToString();
                case NamedPipeMessageID.UNINSTALL_AUTO_UPDATE_SERVICE:
                    log.WriteToFileLog("Received " + e.Response);
                    // The uninstall message is logged and echoed back unchanged.
                    return e.Response;
                default:
                    return "";
            }
        }
    }
}

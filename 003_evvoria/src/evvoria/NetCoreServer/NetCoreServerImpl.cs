/*
 * Keeps one lazily created instance that owns the pen socket server and forwards pen operations to
 * it. Init builds and starts the server on every local address. Until Init runs, Stop,
 * disconnectDevice, writeToPen and clearWifiId do nothing, because each first checks that the
 * server exists.
 */
using NetCoreServer;

namespace evvoria.NetCoreServer
{
    class NetCoreServerImpl
    {
        private static NetCoreServerImpl instance = null;
        private PenSocketServer server;
        public static NetCoreServerImpl Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new NetCoreServerImpl();
                }
                return instance;
            }
        }
        public void Init(int port)
        {
            server = new PenSocketServer(System.Net.IPAddress.Any, port);
            // Specify the socket option: reuse address
            server.OptionReuseAddress = true;
            // Lets up to 2048 pending connections queue before they are accepted, so bursts of
            // pens connecting are not refused.
            server.OptionAcceptorBacklog = 2048;
            server.Start();
        }
        public void Stop()
        {
            if (server != null)
                server.Stop();
        }
        public void disconnectDevice(ulong lmac)
        {
            if (server != null)
                server.disconnectDevice(lmac);
        }
        /// <summary>
        /// Forwards data and len unchanged, together with the pen's lmac and Wi-Fi session id.
        /// </summary>
        public void writeToPen(ulong lmac, string wifisessionId, byte[] data, int len)
        {
            if (server != null)
                server.writeToPen(lmac, wifisessionId, data, len);
        }

        internal void clearWifiId(string originalSessionId)
        {
            if (server != null)
                server.clearWifiId(originalSessionId);
        }
    }
}

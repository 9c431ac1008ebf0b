using System.Net.Sockets;

namespace Lordenex.Toolkit.Networking.Tcp.Server
{
    /// <summary>
    /// A TCP based client listener on the server-side. Manages sending and receiving of messages.
    /// </summary>
    public class TcpServerClientListener : TcpClientListener
    {
        /// <summary>
        /// The internal TCP server.
        /// </summary>
        protected volatile TcpServerService m_refServer;

        /// <summary>
        /// The client object's human-readable identifier.
        /// </summary>
        protected string					m_strClientName;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="refServer">The server which is parenting this client.</param>
        /// <param name="refClientSocket">The client's socket.</param>
        /// <param name="strClientID">The client's ID.</param>
        public TcpServerClientListener( TcpServerService refServer, TcpClient refClientSocket, string strClientID ) : base( refClientSocket )
        {
            // The ID given here is what every event and server call for this connection carries.
            m_refServer = refServer;
            m_strClientName = strClientID;
        }

        /// <summary>
        /// True, if this client is connected.
        /// </summary>
        /// <returns>True, if this client is connected..</returns>
        protected override bool IsConnected()
        {
            // IsServerRunning is shared by all clients, so the service's Stop ends every
            // listener's loops at their next check.
            return m_refServer.IsServerRunning == true && m_refClientSocket != null && m_refClientSocket.Connected;
        }

        /// <summary>
        /// Handles this client when it is connected.
        /// </summary>
        protected override void HandleClientConnection()
        {
            m_refServer.HandleClientConnection( m_strClientName );
        }

        /// <summary>
        /// Handles this client when it is disconnected.
        /// </summary>
        protected override void HandleClientDisconnection()
        {
            // This runs on this listener's Listen thread after its loop ends, and before the
            // socket is closed.
            m_refServer.HandleClientDisconnection( m_strClientName, this );
        }
    }
}

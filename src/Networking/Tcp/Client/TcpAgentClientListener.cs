#region

using System.Net.Sockets;

#endregion

namespace Lordenex.Toolkit.Networking.Tcp.Client
{
    /// <summary>
    /// A TCP based Agent Client Listener, allows for communication with an Agent.
    /// </summary>
    public class TcpAgentClientListener : TcpClientListener
    {
        /// <summary>
        /// The agent service owning this listener.
        /// </summary>
        protected TcpAgentService m_refAgentService;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="refAgentService">The agent service containing this listener.</param>
        /// <param name="refClientSocket">The client's socket.</param>
        public TcpAgentClientListener(TcpAgentService refAgentService, TcpClient refClientSocket)
            : base(refClientSocket)
        {
            m_refAgentService = refAgentService;
            // This is set before Start launches the threads, because IsConnected also requires
            // IsRunning. Without it, Listen and Emit would leave their loops at once.
            m_refAgentService.IsRunning = true;
        }

        /// <summary>
        /// True, if this client is connected.
        /// </summary>
        /// <returns>True, if this client is connected..</returns>
        protected override bool IsConnected()
        {
            // Both must hold. Stop clears IsRunning, which ends Listen and Emit at their next loop
            // check even if the socket still reports connected.
            return m_refAgentService.IsRunning && m_refClientSocket.Connected;
        }

        /// <summary>
        /// Handles this client when it is connected.
        /// </summary>
        protected override void HandleClientConnection()
        {
            m_refAgentService.HandleClientConnection();
        }

        /// <summary>
        /// Handles this client when it is disconnected.
        /// </summary>
        protected override void HandleClientDisconnection()
        {
            m_refAgentService.HandleClientDisconnection();
        }
    }
}

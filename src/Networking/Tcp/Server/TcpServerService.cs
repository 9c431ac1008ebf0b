using System;
using Lordenex.Toolkit.ServicesLocator;

namespace Lordenex.Toolkit.Networking.Tcp.Server
{
    /// <summary>
    /// A Service which uses TCP based communication to talk with clients.
    /// </summary>
    public class TcpServerService : ITcpServerService, IServicesProvider
    {
        /// <summary>
        /// Server thread object, which is run in a separate thread.
        /// </summary>
        protected TcpServerThread m_refServerThread;

        /// <summary>
        /// The next available binding ID.
        /// </summary>
        protected long	m_nNextBindingID = 0;

        /// <summary>
        /// Receives notified whenever a client is connected to this server.
        /// </summary>
        public event EventHandler<ClientConnectedEventArgs> ClientConnected;

        /// <summary>
        /// Raises the Client Connected event.
        /// </summary>
        /// <param name="strClientID">The ID of the client who connected.</param>
        protected void RaiseClientConnected( string strClientID )
        {
            if( ClientConnected != null )
            {
                // Handlers run on the client's Listen thread, before any message from that client
                // is read.
                ClientConnected( this, new ClientConnectedEventArgs( strClientID ) );
            }
        }

        /// <summary>
        /// Receives notified whenever a client is disconnected from this server.
        /// </summary>
        public event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;

        /// <summary>
        /// Raises the Client Disconnected event.
        /// </summary>
        /// <param name="strClientID">The ID of the client who disconnected.</param>
        protected void RaiseClientDisconnected( string strClientID )
        {
            if( ClientDisconnected != null )
            {
                // Handlers run on the Listen thread of the listener that ended.
                ClientDisconnected( this, new ClientDisconnectedEventArgs( strClientID ) );
            }
        }

        /// <summary>
        /// True, if this server is running.
        /// </summary>
        public volatile bool IsServerRunning = true;

        /// <summary>
        /// Starts this server.
        /// </summary>
        /// <param name="strIPAddress">The ip address to bind to.</param>
        /// <param name="nPort">The port to listen to.</param>
        /// <param name="bEnableLoopbackFastPath">True, if you want to enable loop-back fast path.</param>
        public void Start( string strIPAddress, int nPort, bool bEnableLoopbackFastPath = false )
        {
            // The thread object is replaced on each call. IsServerRunning is never set back to
            // true, so after Stop any listener created later exits at once.
            m_refServerThread = new TcpServerThread( this, strIPAddress, nPort, bEnableLoopbackFastPath );

            // Launch the server thread.
            System.Threading.Thread thrdListener = new System.Threading.Thread( m_refServerThread.Run );
            // The thread is a foreground thread by default, so it keeps the process alive until
            // Run returns.
            thrdListener.Start();
        }

        /// <summary>
        /// Stops this server.
        /// </summary>
        public void Stop()
        {
            // This only clears the flag. Listeners notice it at their next loop check, which for
            // Listen is after the current blocking read returns.
            IsServerRunning = false;
        }

        /// <summary>
        /// Marks initialization as completed, which allows processing all pending messages.
        /// </summary>
        /// <param name="strClientID">The client ID to finish initializing.</param>
        public void SetInitializationCompleted( string strClientID )
        {
            // Calls made before Start are ignored; the same holds for the other forwarding methods
            // below.
            if( m_refServerThread != null )
            {
                m_refServerThread.SetInitializationCompleted( strClientID );
            }
        }

        /// <summary>
        /// Sends a simple text message to the specified client.
        /// </summary>
        /// <param name="strClientID">The client ID to send this message to.</param>
        /// <param name="strMessage">The message to send.</param>
        public void SendMessage( string strClientID, string strMessage )
        {
            if( m_refServerThread != null )
            {
                m_refServerThread.SendMessage( strClientID, strMessage );
            }
        }

        /// <summary>
        /// Sends a data message to this client.
        /// </summary>
        /// <param name="strClientID">The client ID to send this message to.</param>
        /// <param name="strMessage">The message to send.</param>
        /// <param name="refData">The data to send.</param>
        public void SendData( string strClientID, string strMessage, byte[] refData )
        {
            if( m_refServerThread != null )
            {
                m_refServerThread.SendData( strClientID, strMessage, refData );
            }
        }

        /// <summary>
        /// Handles this client when it is connected.
        /// </summary>
        /// <param name="strClientID">The client being connected.</param>
        public void HandleClientConnection( string strClientID )
        {
            RaiseClientConnected( strClientID );
        }

        /// <summary>
        /// Handles this client when it is disconnected.
        /// </summary>
        /// <param name="strClientID">The client being disconnected.</param>
        /// <param name="refClientListener">The listener of the connection that is lost.</param>
        public void HandleClientDisconnection( string strClientID, TcpServerClientListener refClientListener )
        {
            if( m_refServerThread != null )
            {
                // The server thread is updated before ClientDisconnected handlers run.
                m_refServerThread.HandleClientDisconnection( strClientID, refClientListener );
            }
            RaiseClientDisconnected( strClientID );
        }

        /// <summary>
        /// Registers a binding against a client connection.
        /// </summary>
        /// <param name="strClientID">The client ID to register a binding against.</param>
        /// <param name="strRegExpr">The regular expression to evaluate for this binding.</param>
        /// <param name="dlgCallback">The callback method to call when we've bound a message.</param>
        /// <returns>Returns a unique 64 bit integer id.</returns>
        public long RegisterBinding( string strClientID, string strRegExpr, BindingCallback dlgCallback )
        {
            if( m_refServerThread != null )
            {
                // -1 means Start has not been called. Real IDs come from a counter that starts at
                // 0.
                return m_refServerThread.RegisterBinding( strClientID, strRegExpr, dlgCallback );
            }

            // Invalid ID.
            return -1;
        }

        /// <summary>
        /// Unregisters a previously registered binding from a client connection.
        /// </summary>
        /// <param name="strClientID">The client to unregister from.</param>
        /// <param name="nID">The ID of the binding.</param>
        public void UnregisterBinding( string strClientID, long nID )
        {
            if( m_refServerThread != null )
            {
                m_refServerThread.UnregisterBinding( strClientID, nID );
            }
        }
    }
}

#region

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lordenex.Toolkit.ServicesLocator;

#endregion

namespace Lordenex.Toolkit.Networking.Tcp.Client
{
    /// <summary>
    /// A Service which uses TCP based communication to talk with the server.
    /// </summary>
    public class TcpAgentService : ITcpAgentService, IServicesProvider
    {
        /// <summary>
        /// The next ID available for registering bindings.
        /// </summary>
        public static long	s_nNextBindingID = 0;

        /// <summary>
        /// Receives notified whenever the connection is lost.
        /// </summary>
        public event EventHandler ConnectionLost;

        /// <summary>
        /// Raises the ConnectionLost event.
        /// </summary>
        protected void RaiseConnectionLost()
        {
            // Handlers run on the listener's Listen thread, after Stop has already closed the
            // socket.
            if( ConnectionLost != null )
            {
                ConnectionLost( this, new EventArgs() );
            }
        }

        /// <summary>
        /// The name of this agent service.
        /// </summary>
        protected string m_strAgentName = "";

        /// <summary>
        /// The outgoing client socket.
        /// </summary>
        protected TcpClient			m_refClientSocket	= null;

        /// <summary>
        /// The client listener object, which allows us to communicate with the server.
        /// </summary>
        protected TcpAgentClientListener m_refClient			= null;

        /// <summary>
        /// The list of bindings to process.
        /// </summary>
        protected List<BindingDescription>	m_lstBindings = new List<BindingDescription>();

        /// <summary>
        /// Returns the list of pending objects to send out.
        /// </summary>
        protected volatile List<TcpMessage>	m_lstPendingObjects = new List<TcpMessage>();

        /// <summary>
        /// True, if this service is running.
        /// </summary>
        public volatile bool	IsRunning			= false;

        /// <summary>
        /// Used to block critical processing.
        /// </summary>
        public Semaphore		m_refSemaphore		= new Semaphore( 1, 1 );

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strAgentName">The name of this agent.</param>
        public TcpAgentService( string strAgentName )
        {
            // The name is the first string written after connecting, before the listener threads
            // start.
            m_strAgentName = strAgentName;
        }

        /// <summary>
        /// Marks this service has being initialized, other wise some data may be lost.
        /// </summary>
        public void SetInitializationCompleted()
        {
            // Set initialization as complete.
            if( m_refClient != null )
            {
                // Until this runs, the listener holds outgoing messages and queues incoming ones.
                // A call made before Connect does nothing, and the listener created later starts
                // uninitialized again.
                m_refClient.SetInitializationCompleted();
            }
        }

        /// <summary>
        /// Sends a simple text message to this client.
        /// </summary>
        /// <param name="strMessage">The message to send.</param>
        public void SendMessage( string strMessage )
        {
            // Send calls made before a successful Connect, or after Stop, are dropped silently.
            if( m_refClient != null )
            {
                m_refClient.SendMessage( strMessage );
            }
        }

        /// <summary>
        /// Sends a data message to this client.
        /// </summary>
        /// <param name="strMessage">The message to send.</param>
        /// <param name="refData">The data to send.</param>
        public void SendData( string strMessage, byte[] refData )
        {
            if( m_refClient != null )
            {
                m_refClient.SendData( strMessage, refData );
            }
        }

        /// <summary>
        /// Sends a get request message to this client.
        /// </summary>
        /// <param name="strMessage">The message to send.</param>
        /// <param name="dlgResultDelegate">The delegate used to process the result of this get request.</param>
        public void SendGetRequest( string strMessage, Action<string> dlgResultDelegate )
        {
            if( m_refClient != null )
            {
                m_refClient.SendGetRequest( strMessage, dlgResultDelegate );
            }
        }

        /// <summary>
        /// Connects this client to the server at the specified port.
        /// </summary>
        /// <param name="strIPAddress">The IP address of the server.</param>
        /// <param name="nPort">The port on which the client is established.</param>
        /// <param name="bEnableLoopbackFastPath">True, to enable the loop-back fast path when connecting to localhost.</param>
        /// <returns>Returns true, if this service has connected successfully.</returns>
        public bool Connect( string strIPAddress, int nPort, bool bEnableLoopbackFastPath = false )
        {
            try
            {
                // Each call creates a new socket. A previous socket and listener are not closed
                // here.
                m_refClientSocket = new TcpClient();

                // The buffers are 1024 bytes each, and Nagle's algorithm is off, so each small
                // length-prefixed string is sent without waiting to be coalesced.
                m_refClientSocket.ReceiveBufferSize = 1024;
                m_refClientSocket.SendBufferSize = 1024;
                m_refClientSocket.NoDelay = true;

                // Bugfix: Cannot connect to "localhost", marshal to IP address.
                if( strIPAddress.ToLower() == "localhost" )
                {
                    // Local host optimization
                    // http://msdn.microsoft.com/en-us/library/windows/desktop/jj863686(v=vs.85).aspx
                    if( bEnableLoopbackFastPath == true )
                    {
                        // Enable the fast path for local host.
                        byte[]	arrFastPathEnabled = BitConverter.GetBytes( 1 );
                        try
                        {
                            // A failure is only logged; the connection then proceeds without the
                            // fast path.
                            m_refClientSocket.Client.IOControl( -1744830448, arrFastPathEnabled, null ); // SIO_LOOPBACK_FAST_PATH
                        }
                        catch( SystemException )
                        {
                            Console.WriteLine( "Setting Loopback Fast Path Failed" );
                        }
                    }

                    // This connects straight to the IPv4 loopback address instead of resolving the
                    // name.
                    m_refClientSocket.Connect( System.Net.IPAddress.Loopback, nPort );
                }
                else
                {
                    m_refClientSocket.Connect( strIPAddress, nPort );
                }

                // Get the newly created stream.
                NetworkStream refStream = m_refClientSocket.GetStream();

                // Send the name of this agent to the server.
                TcpClientListener.WriteString( refStream, m_strAgentName );

                // Create client to listen to the server.
                m_refClient = new TcpAgentClientListener( this, m_refClientSocket );
                // m_refClient is assigned before Start so calls through this service reach the
                // listener once its threads run. The agent name has already been written, so it is
                // the first thing the server reads.
                m_refClient.Start();

                return true;
            }
            catch( Exception )
            {
                // This is reached on any failure, including a refused connection or an error while
                // writing the name.
                if( m_refClientSocket.Connected == true )
                {
                    // Close the stream if opened.
                    NetworkStream	refStream = m_refClientSocket.GetStream();
                    refStream.Close();
                }

                // Close the client, also when it never connected.
                m_refClientSocket.Close();

                // Remove from pool.
                m_refClientSocket = null;
                // With no listener, later sends do nothing and RegisterBinding returns -1.
                m_refClient = null;

                return false;
            }
            
        }

        /// <summary>
        /// Stops this service.
        /// </summary>
        public void Stop()
        {
            // Stop everything.
            IsRunning = false;
            // Closing the socket ends Listen's blocking read. Listen then calls
            // HandleClientDisconnection, which runs Stop again and raises ConnectionLost, so a
            // manual Stop also produces that event.
            if( m_refClientSocket != null )
            {
                m_refClientSocket.Close();
            }
            // Later calls through this service do nothing. The listener's threads keep their own
            // reference until they exit.
            m_refClient = null;
        }

        /// <summary>
        /// Registers a binding against a client connection.
        /// </summary>
        /// <param name="strRegExpr">The regular expression to evaluate for this binding.</param>
        /// <param name="dlgCallback">The callback method to call when we've bound a message.</param>
        /// <returns>Returns a unique 64 bit integer id.</returns>
        public long RegisterBinding( string strRegExpr, BindingCallback dlgCallback )
        {
            // Attempt to register binding to client.
            if( m_refClient != null )
            {
                // Bindings live on the listener, so a new Connect starts with none and they must
                // be registered again. -1 means there was no listener.
                return m_refClient.RegisterBinding( strRegExpr, dlgCallback );
            }

            // Invalid binding ID.
            return -1;
        }

        /// <summary>
        /// Unregisters a previously registered binding.
        /// </summary>
        public void UnregisterBinding( long nID )
        {
            // Attempt to unregister binding from client.
            if( m_refClient != null )
            {
                // An unknown ID, or no listener, is ignored.
                m_refClient.UnregisterBinding( nID );
            }
        }

        /// <summary>
        /// Handles this client when it is connected.
        /// </summary>
        public void HandleClientConnection()
        {
        }

        /// <summary>
        /// Handles this client when it has died.
        /// </summary>
        public void HandleClientDisconnection()
        {
            // Stop runs first so IsRunning is false before ConnectionLost handlers run.
            Stop();
            RaiseConnectionLost();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace Lordenex.Toolkit.Networking.Tcp
{
    /// <summary>
    /// A TCP client listener. Manages sending and receiving of messages.
    /// </summary>
    public abstract class TcpClientListener
    {
        /// <summary>
        /// The max amount of data to read at every read.
        /// </summary>
        public const int c_nMaxDataReadAtOne = 65534;

        /// <summary>
        /// The max length of a string read from the stream, the size of the receive buffer.
        /// </summary>
        public const int c_nMaxStringLength = 10000000;

        /// <summary>
        /// The next available binding ID.
        /// </summary>
        static public long	s_nNextBindingID = 0;

        /// <summary>
        /// The next unique ID for GET messages.
        /// </summary>
        static public long s_nNextGetMessageRequestID = 0;

        /// <summary>
        /// The internal TCP client object.
        /// </summary>
        protected volatile TcpClient m_refClientSocket = null;

        /// <summary>
        /// True, if the client is ready to receive messages.
        /// </summary>
        protected bool m_bIsInitializationCompleted = false;

        /// <summary>
        /// The list of bindings to process.
        /// </summary>
        protected List<BindingDescription> m_lstBindings = new List<BindingDescription>();

        /// <summary>
        /// The receive buffer for reading data from the stream.
        /// </summary>
        protected byte[] m_arrReceiveBuffer = new byte[10000000];

        /// <summary>
        /// The list of pending OUT-IN messages.
        /// </summary>
        protected List<KeyValuePair<string, object>> m_lstPendingOutInMessages = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// The list of pending IN-OUT messages.
        /// </summary>
        protected volatile List<TcpMessage> m_lstPendingInOutMessages = new List<TcpMessage>();

        /// <summary>
        /// The map containing callbacks for get requests.
        /// </summary>
        protected volatile Dictionary<long, Action<string>> m_mapRequestIDToCallbacks = new Dictionary<long, Action<string>>();

        /// <summary>
        /// Handles this client when it is connected.
        /// </summary>
        protected abstract void HandleClientConnection();

        /// <summary>
        /// Handles this client when it is disconnected.
        /// </summary>
        protected abstract void HandleClientDisconnection();

        /// <summary>
        /// True, if this client is connected.
        /// </summary>
        /// <returns>True, if this client is connected..</returns>
        protected abstract bool IsConnected();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="refClientSocket">The client's socket.</param>
        public TcpClientListener( TcpClient refClientSocket )
        {
            // Nothing is read or sent until Start is called.
            m_refClientSocket = refClientSocket;
        }

        /// <summary>
        /// Starts the client.
        /// </summary>
        public void Start()
        {
            // There are two foreground threads per connection: Listen reads and dispatches, and
            // Emit writes queued messages. Both run until IsConnected returns false.
            Thread thrdListener = new Thread( new ThreadStart( Listen ) );
            thrdListener.Start();

            Thread thrdEmitter = new Thread( new ThreadStart( Emit ) );
            thrdEmitter.Start();
        }

        /// <summary>
        /// Listens for messages coming in from this client.
        /// </summary>
        public void Listen()
        {
            // This runs on the Listen thread before anything is read.
            HandleClientConnection();

            // Attempt to listen to this client
            m_refClientSocket.ReceiveTimeout = 0;

            // Each pass reads one message: a type string, then its body strings. The condition is
            // checked only between messages, so a stop takes effect after the current read
            // returns.
            while( IsConnected() == true )
            {
                // An IOException is swallowed and the loop checks IsConnected again. Any other
                // exception, such as a malformed number or regular expression, ends the
                // connection.
                try
                {
                    // Get the stream from the client
                    NetworkStream refStream = m_refClientSocket.GetStream();

                    // Read the message type.
                    string	strMessageType = "";
                    // False means the peer closed the stream or sent a length prefix out of range;
                    // either ends the connection.
                    if( ReadString( refStream, out strMessageType ) == true )
                    {
                        // Attempt to read the message.
                        if( strMessageType == MessageTypes.c_strTextMessage )
                        {
                            string	strMessage;
                            // Text messages carry no data, so bindings receive null.
                            if( ReadString( refStream, out strMessage ) == true )
                            {
                                // Resolve bindings for this message.
                                ResolveBindings( strMessage, null );
                            }
                        }
                        else if( strMessageType == MessageTypes.c_strDataMessage )
                        {
                            string	strKeyMessage = "";
                            if( ReadString( refStream, out strKeyMessage ) == true )
                            {
                                string	strLength = "";
                                if( ReadString( refStream, out strLength ) == true )
                                {
                                    // Parse length
                                    int nDataLength = int.Parse(strLength);

                                    // A block that does not fit the receive buffer cannot be read.
                                    if( nDataLength < 0 || nDataLength > m_arrReceiveBuffer.Length )
                                    {
                                        Console.WriteLine( "Invalid data length received: " + nDataLength.ToString( CultureInfo.InvariantCulture ) );

                                        // Connection is lost.
                                        break;
                                    }

                                    // Read data in a loop.
                                    int	nRemainingData = nDataLength;
                                    int	nReadOffset = 0;

                                    while( nRemainingData > 0 )
                                    {
                                        // Reads go in chunks of at most c_nMaxDataReadAtOne, and
                                        // Read may return fewer bytes, so the offset advances by
                                        // what arrived. For example, 150000 bytes take at least
                                        // three reads: 65534, 65534, 18932. A zero length skips
                                        // the loop and yields an empty provider.
                                        int	nDataRequested = Math.Min( c_nMaxDataReadAtOne, nRemainingData );
                                        int	nDataReceived = refStream.Read( m_arrReceiveBuffer, nReadOffset, nDataRequested );
                                        if( nDataReceived == 0 )
                                        {
                                            // The stream ended before the block did.
                                            throw new EndOfStreamException();
                                        }
                                        nReadOffset += nDataReceived;
                                        nRemainingData -= nDataReceived;
                                    }

                                    // Wrap up data in a TCP provider.
                                    TcpDataProvider refDataProvider = new TcpDataProvider( m_arrReceiveBuffer, nDataLength );

                                    // Resolve bindings for this data.
                                    ResolveBindings( strKeyMessage, refDataProvider );
                                }
                            }
                        }
                        else if( strMessageType.StartsWith( MessageTypes.c_strGetRequestMessage ) == true )
                        {
                            // Obtain request ID.
                            long	nRequestID = int.Parse( strMessageType.Substring( MessageTypes.c_strGetRequestMessage.Length + 1 ), CultureInfo.InvariantCulture );

                            // Get the stream from the client.
                            refStream = m_refClientSocket.GetStream();

                            // Read the message.
                            string	strMessage;
                            // The request ID comes from the type string, so "GETREQUEST 42" gives
                            // 42. The result provider echoes it back so the sender can find its
                            // callback.
                            if( ReadString( refStream, out strMessage ) == true )
                            {
                                // Create the TCP result provider.
                                TcpResultProvider	refResultProvider = new TcpResultProvider( nRequestID, this );

                                // Resolve bindings for this message.
                                ResolveBindings( strMessage, refResultProvider );
                            }
                        }
                        else if( strMessageType.StartsWith( MessageTypes.c_strGetResultMessage ) == true )
                        {
                            // Obtain request ID.
                            long	nRequestID = int.Parse( strMessageType.Substring( MessageTypes.c_strGetResultMessage.Length + 1 ), CultureInfo.InvariantCulture );

                            // Get the stream from the client.
                            refStream = m_refClientSocket.GetStream();

                            // Read the result.
                            string	strResult;
                            // Results use the same ID scheme as requests. A result whose ID is
                            // unknown or already answered is read and dropped.
                            if( ReadString( refStream, out strResult ) == true )
                            {
                                // Look up the result in the map.
                                Action<string>	dlgActionHandler = null;
                                // The map is shared with Emit, which adds entries. Removing the
                                // entry means each callback runs at most once.
                                lock( m_mapRequestIDToCallbacks )
                                {
                                    if( m_mapRequestIDToCallbacks.ContainsKey( nRequestID ) == true )
                                    {
                                        dlgActionHandler = m_mapRequestIDToCallbacks[ nRequestID ];
                                        m_mapRequestIDToCallbacks.Remove( nRequestID );
                                    }
                                }

                                // Run the callback.
                                if( dlgActionHandler != null )
                                {
                                    // The callback runs outside the lock on the Listen thread, so
                                    // a slow callback delays reading further messages.
                                    dlgActionHandler( strResult );
                                }
                            }
                        }
                    }
                    else
                    {
                        // Stream is dead.
                        break;
                    }
                }
                catch( IOException )
                {
                }
                catch( Exception e )
                {
                    // Any exception other than an IOException ends the loop and leads to
                    // HandleClientDisconnection below.
                    Console.WriteLine( e.ToString() );

                    // Connection is lost.
                    break;
                }
            }

            // This runs on every exit path of the loop. The owner is told before the socket is
            // closed.
            HandleClientDisconnection();

            // If the client is disconnected, close client's stream.
            m_refClientSocket.Close();
        }

        /// <summary>
        /// Emits encoded messages.
        /// </summary>
        public void Emit()
        {
            // Each pass sleeps 10 ms and sends at most one message, so 100 queued messages take at
            // least one second to leave.
            while( IsConnected() == true )
            {
                Thread.Sleep( 10 );

                // The queue lock is held while writing, so SendMessage and the other queueing
                // methods block until the current write finishes. Nothing leaves before
                // SetInitializationCompleted, and the queue keeps its order meanwhile.
                try
                {
                    // Create a list of messages to send.
                    lock( m_lstPendingInOutMessages )
                    {
                        // Only send messages once we are inited.
                        if( m_bIsInitializationCompleted == true )
                        {
                            // Dequeue the next message from the outgoing object list.
                            if( m_lstPendingInOutMessages.Count > 0 )
                            {
                                // The message is removed before it is written, so one that fails
                                // mid-write is not sent again.
                                object	refObject = m_lstPendingInOutMessages[ 0 ];
                                m_lstPendingInOutMessages.RemoveAt( 0 );

                                // Depending on the object, get a stream and write data.
                                if( refObject is TcpStringMessage )
                                {
                                    string strMessage = (refObject as TcpStringMessage).Message;

                                    // Get a new stream.
                                    NetworkStream refStream = m_refClientSocket.GetStream();

                                    // Write out all info to that stream.
                                    WriteString( refStream, MessageTypes.c_strTextMessage );
                                    // Every message is a type string followed by body strings,
                                    // each framed as in WriteString.
                                    WriteString( refStream, strMessage );
                                }
                                else if( refObject is TcpDataMessage )
                                {
                                    string strMessage = (refObject as TcpDataMessage).Message;
                                    byte[] arrData = (refObject as TcpDataMessage).Data;

                                    // Get a new stream.
                                    NetworkStream refStream = m_refClientSocket.GetStream();

                                    // Write out message and data length.
                                    WriteString( refStream, MessageTypes.c_strDataMessage );
                                    WriteString( refStream, strMessage );
                                    // The length goes as a decimal string, for example "150000",
                                    // which Listen parses before reading the raw bytes.
                                    string	strDataTotalLength = arrData.Length.ToString(CultureInfo.InvariantCulture);
                                    WriteString( refStream, strDataTotalLength );

                                    // Write out data.
                                    BinaryWriter refDataStream = new BinaryWriter( refStream );
                                    // The bytes have no prefix of their own; the reader relies on
                                    // the length string just sent.
                                    refDataStream.Write( arrData );
                                    refDataStream.Flush();
                                }
                                else if( refObject is TcpGetRequestMessage )
                                {
                                    string	strMessage = (refObject as TcpGetRequestMessage).Message;
                                    Action<string>	dlgResult = (refObject as TcpGetRequestMessage).ResultDelegate;

                                    // Get a new stream.
                                    NetworkStream refStream = m_refClientSocket.GetStream();

                                    // Take the next request ID, which other listeners' emitters share.
                                    long	nRequestID = Interlocked.Increment( ref s_nNextGetMessageRequestID ) - 1;

                                    // Add this request id to the lookup table.
                                    lock( m_mapRequestIDToCallbacks )
                                    {
                                        // The callback is stored before the request is written, so
                                        // a reply that arrives quickly still finds it.
                                        m_mapRequestIDToCallbacks[ nRequestID ] = dlgResult;
                                    }

                                    // Write out all info to that stream.
                                    WriteString( refStream, MessageTypes.c_strGetRequestMessage + " " + nRequestID.ToString(CultureInfo.InvariantCulture) );
                                    // The request ID travels in the type string, for example
                                    // "GETREQUEST 7", and the peer reads it back from there.
                                    WriteString( refStream, strMessage );
                                }
                                else if( refObject is TcpGetResultMessage )
                                {
                                    long	nRequestID = (refObject as TcpGetResultMessage).RequestID;
                                    string	strMessage = (refObject as TcpGetResultMessage).Message;

                                    // Get a new stream.
                                    NetworkStream refStream = m_refClientSocket.GetStream();

                                    // Write out all info to that stream.
                                    WriteString( refStream, MessageTypes.c_strGetResultMessage + " " + nRequestID.ToString(CultureInfo.InvariantCulture) );
                                    // This echoes the peer's request ID in the type string, for
                                    // example "GETRESULT 7".
                                    WriteString( refStream, strMessage );
                                }
                            }
                        }
                    }
                }
                catch( IOException )
                {
                    // Connection is lost.
                    break;
                }
                catch( InvalidOperationException )
                {
                    // Connection is closed.
                    break;
                }
            }
        }

        /// <summary>
        /// Resolves incoming bindings.
        /// </summary>
        /// <param name="strMessage">The message to resolve bindings against.</param>
        /// <param name="refData">The data associated with this message.</param>
        protected void ResolveBindings( string strMessage, object refData )
        {
            // The lock is held across the callbacks. Callbacks must not register or unregister
            // bindings on this listener, because the list is being enumerated.
            lock( m_lstBindings )
            {
                // Only resolve messages once we are inited.
                if( m_bIsInitializationCompleted == true )
                {
                    // Resolve bindings.
                    foreach( BindingDescription	refBinding in m_lstBindings )
                    {
                        // Evaluate regular expression.
                        System.Text.RegularExpressions.Regex	tRegEx = new System.Text.RegularExpressions.Regex( refBinding.Expression );
                        // A new Regex is built per binding per message, and the match is not
                        // anchored. Every matching binding is called, not just the first.
                        System.Text.RegularExpressions.Match	tMatch = tRegEx.Match( strMessage );

                        // Check whether the expression matched.
                        if( tMatch.Success == true )
                        {
                            // Create match array.
                            string[]	arrMatches = new string[ tMatch.Groups.Count - 1 ];

                            // Iterate through every match which specifies a value.
                            bool	bCaptureThisElement = true;
                            int		nIndex = 0;
                            // Group 0 is the whole match and is skipped, so arrMatches holds
                            // groups 1 to n. For example, "(\w+)=(\d+)" on "x=5" yields {"x",
                            // "5"}. A group that took no part yields an empty string.
                            foreach( System.Text.RegularExpressions.Group tGroup in tMatch.Groups )
                            {
                                // Skip the first group, which is the whole match.
                                if( bCaptureThisElement == false )
                                {
                                    arrMatches[ nIndex++ ] = tGroup.ToString();
                                }

                                // Capture all following groups.
                                bCaptureThisElement = false;
                            }

                            // Process the message.
                            refBinding.Callback( strMessage, arrMatches, refData );
                        }
                    }
                }
                else
                {
                    // Client is not connected yet, store off this message.
                    lock( m_lstPendingOutInMessages )
                    {
                        // Keep a copy of the data, as the next data message is read into the same receive buffer.
                        if( refData is TcpDataProvider )
                        {
                            // Result providers and null data are stored as they are.
                            refData = new TcpDataProvider( (refData as TcpDataProvider).GetSafeBuffer(), (refData as TcpDataProvider).DataLength );
                        }
                        // Messages are kept in arrival order, and SetInitializationCompleted
                        // replays them in that order.
                        m_lstPendingOutInMessages.Add( new KeyValuePair<string, object>( strMessage, refData ) );
                    }
                }
            }
        }

        /// <summary>
        /// Marks initialization as completed, which allows processing all pending messages.
        /// </summary>
        public void SetInitializationCompleted()
        {
            // Process all pending messages; the bindings are locked first, as in ResolveBindings.
            lock( m_lstBindings )
            lock( m_lstPendingOutInMessages )
            {
                // Set init complete.
                m_bIsInitializationCompleted = true;

                // Process all pending messages.
                foreach( KeyValuePair<string, object> refPendingMessage in m_lstPendingOutInMessages )
                {
                    // Process the message.
                    ResolveBindings( refPendingMessage.Key, refPendingMessage.Value );
                }

                // Clear the list.
                m_lstPendingOutInMessages.Clear();
            }
        }

        /// <summary>
        /// Sends a simple text message to this client.
        /// </summary>
        /// <param name="strMessage">The message to send.</param>
        public void SendMessage( string strMessage )
        {
            lock( m_lstPendingInOutMessages )
            {
                // The message is only queued. Emit sends it after initialization, in queue order.
                m_lstPendingInOutMessages.Add( new TcpStringMessage( strMessage ) );
            }
        }

        /// <summary>
        /// Sends a data message to this client.
        /// </summary>
        /// <param name="strMessage">The message to send.</param>
        /// <param name="refData">The data to send.</param>
        public void SendData( string strMessage, byte[] refData )
        {
            lock( m_lstPendingInOutMessages )
            {
                // The array is queued by reference, so changing it before Emit writes it changes
                // what is sent.
                m_lstPendingInOutMessages.Add( new TcpDataMessage( strMessage, refData ) );
            }
        }

        /// <summary>
        /// Sends a get request message to this client.
        /// </summary>
        /// <param name="strMessage">The message to send.</param>
        /// <param name="dlgResultDelegate">The delegate used to process the result of this get request.</param>
        public void SendGetRequest( string strMessage, Action<string> dlgResultDelegate )
        {
            lock( m_lstPendingInOutMessages )
            {
                // Emit stores the callback when it sends the request. The callback runs on the
                // Listen thread when the result arrives, and is never called if no result comes
                // back.
                m_lstPendingInOutMessages.Add( new TcpGetRequestMessage( strMessage, dlgResultDelegate ) );
            }
        }

        /// <summary>
        /// Sends a get result message to this client.
        /// </summary>
        /// <param name="nRequestId">The ID of the request being replied to.</param>
        /// <param name="strMessage">The message to send as a result.</param>
        public void SendGetResult( long nRequestId, string strMessage )
        {
            lock( m_lstPendingInOutMessages )
            {
                // nRequestId must be the ID taken from the peer's request, as TcpResultProvider
                // supplies it.
                m_lstPendingInOutMessages.Add( new TcpGetResultMessage( nRequestId, strMessage ) );
            }
        }

        /// <summary>
        /// Registers a binding against a client connection.
        /// </summary>
        /// <param name="strRegExpr">The regular expression to evaluate for this binding.</param>
        /// <param name="dlgCallback">The callback method to call when we've bound a message.</param>
        /// <returns>Returns a unique 64 bit integer id.</returns>
        public long RegisterBinding( string strRegExpr, BindingCallback dlgCallback )
        {
            // Generate next unique ID
            long	nID = Interlocked.Increment( ref s_nNextBindingID ) - 1;

            // Add the binding to the binding list.
            lock( m_lstBindings )
            {
                // The counter is shared by all listeners, so IDs are unique across connections,
                // starting at 0. Duplicate expressions are allowed; each gets its own ID and
                // callback.
                m_lstBindings.Add( new BindingDescription( nID, strRegExpr, dlgCallback ) );
            }

            // Return unique ID
            return nID;
        }

        /// <summary>
        /// Unregisters a previously registered binding.
        /// </summary>
        public void UnregisterBinding( long nID )
        {
            lock( m_lstBindings )
            {
                BindingDescription	refRegisteredBinding = null;
                foreach( BindingDescription	refBinding in m_lstBindings )
                {
                    // At most one entry is removed.
                    if( refBinding.Id == nID )
                    {
                        refRegisteredBinding = refBinding;
                        break;
                    }
                }

                // Remove from list if registered.
                if( refRegisteredBinding != null )
                {
                    m_lstBindings.Remove( refRegisteredBinding );
                }
            }
        }

        /// <summary>
        /// Reads a length-prefixed string from the stream.
        /// </summary>
        /// <param name="refStream">The stream to read the string from.</param>
        /// <param name="strString">The output string.</param>
        /// <returns>Returns true, if a string was read.</returns>
        static public bool ReadString( NetworkStream refStream, out string strString )
        {
            strString = "";

            // Read the length prefix, which may come in pieces.
            byte[]	arrPrefixBytes = new byte[ 4 ];
            // With throwOnEndOfStream set to false, fewer than 4 bytes come back only at end of
            // stream, which yields false.
            if( refStream.ReadAtLeast( arrPrefixBytes, 4, false ) == 4 )
            {
                // Reverse if bit convertor is little endian.
                if( BitConverter.IsLittleEndian == true )
                {
                    // The prefix is big-endian on the wire; for example, bytes 00 00 00 06 mean 6.
                    Array.Reverse( arrPrefixBytes );
                }

                int		nStringPrefixLength = BitConverter.ToInt32( arrPrefixBytes, 0 );

                // A length that holds not even the terminator, or exceeds the receive buffer, cannot be read.
                if( nStringPrefixLength < 1 || nStringPrefixLength > c_nMaxStringLength )
                {
                    // The length counts the trailing zero byte, so it is at least 1. It is capped
                    // at c_nMaxStringLength, which is 10000000.
                    return false;
                }

                // Create new string.
                byte[]	arrStringBytes = new byte[ nStringPrefixLength ];

                // Attempt to read all string characters.
                int		nTotalRead = 0;
                while( nTotalRead < nStringPrefixLength )
                {
                    // Read may return fewer bytes than asked. Zero means the peer closed the
                    // stream mid-string, and the call then returns false.
                    int	nRead = refStream.Read( arrStringBytes, nTotalRead, nStringPrefixLength - nTotalRead );
                    if( nRead == 0 )
                    {
                        break;
                    }
                    nTotalRead += nRead;
                }

                if( nTotalRead == nStringPrefixLength )
                {
                    // Convert bytes to string.
                    strString = Encoding.ASCII.GetString( arrStringBytes );
                    // This drops the trailing zero byte; "TEXT" arrives as 5 bytes and becomes 4
                    // characters. Bytes outside ASCII decode as '?'.
                    strString = strString.Substring( 0, nStringPrefixLength-1 );
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes a length-prefixed string to the stream.
        /// </summary>
        /// <param name="refStream">The stream to write to.</param>
        /// <param name="strString">The string to write to the stream.</param>
        static public void WriteString( NetworkStream refStream, string strString )
        {
            // Convert string to bytes.
            byte[]	arrStringBytes = Encoding.ASCII.GetBytes( strString + " " );
            // The appended space becomes the zero terminator. For example, "TEXT" is sent as
            // prefix 00 00 00 05 followed by T E X T 0. Characters outside ASCII are sent as '?'.
            arrStringBytes[ arrStringBytes.Length - 1 ] = 0;

            // Get length of byte array.
            int		nStringLength = arrStringBytes.Length;

            // Write character count prefix.
            byte[]	arrPrefixBytes = BitConverter.GetBytes( nStringLength );

            // Reverse if bit convertor is little endian.
            if( BitConverter.IsLittleEndian == true )
            {
                // This gives network byte order, matching ReadString.
                Array.Reverse( arrPrefixBytes );
            }

            refStream.Write( arrPrefixBytes, 0, 4 );

            // Write string.
            refStream.Write( arrStringBytes, 0, nStringLength );
            // The prefix and the body are separate writes, so two threads must not write to the
            // same stream at once.
            refStream.Flush();
        }
    }
}

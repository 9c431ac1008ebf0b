using System;

namespace Lordenex.Toolkit.Networking.Tcp
{
    /// <summary>
    /// A base class for all TCP messages.
    /// </summary>
    public class TcpMessage
    {
    }

    /// <summary>
    /// Message sent over TCP.
    /// </summary>
    public class TcpDataMessage	: TcpMessage
    {
        /// <summary>
        /// The message sent as a string. Usually contains a command structure.
        /// </summary>
        public string Message { get; protected set; }

        /// <summary>
        /// The data sent along with the message.
        /// </summary>
        public byte[] Data { get; protected set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strMessage">The message associated with this data piece.</param>
        /// <param name="refData">The data attached to this message.</param>
        public TcpDataMessage( string strMessage, byte[] refData )
        {
            // Data is kept by reference. Emit writes it as raw bytes after the message string and
            // a decimal length string.
            Message	= strMessage;
            Data	= refData;
        }
    }

    /// <summary>
    /// Get message sent over TCP.
    /// </summary>
    public class TcpGetRequestMessage	: TcpMessage
    {
        /// <summary>
        /// The message sent as a string. Usually contains a command structure.
        /// </summary>
        public string Message { get; protected set; }

        /// <summary>
        /// The delegate that handles the result of this request.
        /// </summary>
        public Action<string> ResultDelegate { get; protected set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strMessage">The message associated with this request piece.</param>
        /// <param name="refResultDelegate">The delegate that handles the result of this request.</param>
        public TcpGetRequestMessage( string strMessage, Action<string> refResultDelegate )
        {
            // ResultDelegate is never sent. Emit keeps it in a map keyed by the request ID it
            // assigns.
            Message			= strMessage;
            ResultDelegate	= refResultDelegate;
        }
    }

    /// <summary>
    /// Get result message sent over TCP.
    /// </summary>
    public class TcpGetResultMessage	: TcpMessage
    {
        /// <summary>
        /// The id of the request being replied to.
        /// </summary>
        public long RequestID { get; protected set; }

        /// <summary>
        /// The message sent as a string. Usually contains a command structure.
        /// </summary>
        public string Message { get; protected set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="nRequestID">The ID of the request being returned.</param>
        /// <param name="strMessage">The message associated with this request piece.</param>
        public TcpGetResultMessage( long nRequestID, string strMessage )
        {
            // RequestID must echo the peer's ID. It is sent inside the type string, for example
            // "GETRESULT 7".
            RequestID	= nRequestID;
            Message		= strMessage;
        }
    }

    /// <summary>
    /// Message sent over TCP.
    /// </summary>
    public class TcpStringMessage : TcpMessage
    {
        /// <summary>
        /// The message sent as a string. Usually contains a command structure.
        /// </summary>
        public string Message { get; protected set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strMessage">The message associated with this data piece.</param>
        public TcpStringMessage(string strMessage)
        {
            // This is sent as type TEXT followed by this string, each framed as a length prefix,
            // ASCII bytes and a zero byte.
            Message = strMessage;
        }
    }
}

using System;

namespace Lordenex.Toolkit.Networking.Tcp
{
    /// <summary>
    /// Returns the result when a get request has been processed.
    /// </summary>
    public class TcpResultProvider
    {
        /// <summary>
        /// The request ID of the get request.
        /// </summary>
        protected long m_nRequestID;

        /// <summary>
        /// The client listener which will receive this result.
        /// </summary>
        protected TcpClientListener m_refClientListener;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="nRequestID">The request ID for the reply.</param>
        /// <param name="refClientListener">The client to send the reply to.</param>
        public TcpResultProvider( long nRequestID, TcpClientListener refClientListener )
        {
            // The ID is the peer's, parsed from its GETREQUEST type string, and is only echoed
            // back.
            m_nRequestID = nRequestID;
            m_refClientListener = refClientListener;
        }

        /// <summary>
        /// Sends a result as a reply.
        /// </summary>
        /// <param name="strMessage">The string result to send as a reply.</param>
        public void SendResult( String strMessage )
        {
            // The result is queued and leaves via Emit after initialization. A second call sends a
            // second result, which the receiving Listen drops because the callback was already
            // removed.
            m_refClientListener.SendGetResult( m_nRequestID, strMessage );
        }
    }
}

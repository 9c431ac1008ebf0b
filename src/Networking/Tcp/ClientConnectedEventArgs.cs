using System;

namespace Lordenex.Toolkit.Networking.Tcp
{
    /// <summary>
    /// Describes the client connected event args.
    /// </summary>
    public class ClientConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// The ID of the client that connected to the server.
        /// </summary>
        public string ClientID { get; protected set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strClientID">The ID of the client that connected to the server.</param>
        public ClientConnectedEventArgs( string strClientID )
        {
            // The ID is passed through unchanged from the listener. It is the same key the
            // server's per-client calls take.
            ClientID = strClientID;
        }
    }
}

using System;

namespace Lordenex.Toolkit.Networking.Tcp
{
    /// <summary>
    /// Describes the client disconnected event args.
    /// </summary>
    public class ClientDisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// The ID of the client that disconnected from the server.
        /// </summary>
        public string ClientID { get; protected set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="strClientID">The ID of the client that disconnected from the server.</param>
        public ClientDisconnectedEventArgs( string strClientID )
        {
            // When raised by the server service, this comes after the server thread has handled
            // the disconnection for this ID.
            ClientID = strClientID;
        }
    }
}

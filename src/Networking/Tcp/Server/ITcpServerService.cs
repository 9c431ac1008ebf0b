using System;
using Lordenex.Toolkit.ServicesLocator;

namespace Lordenex.Toolkit.Networking.Tcp.Server
{
    /// <summary>
    /// Server side of the TCP link; calls taking strClientID address one connected client by that
    /// ID.
    /// </summary>
    public interface ITcpServerService : IServicesProvider
    {
        #region EVENT

        /// <summary>
        /// Event with associated event arguments that occurs, when a client has connected
        /// </summary>
        event EventHandler<ClientConnectedEventArgs> ClientConnected;

        /// <summary>
        /// Event with associated event arguments that occurs, when a client has disconnected
        /// </summary>
        event EventHandler<ClientDisconnectedEventArgs> ClientDisconnected;

        #endregion


        #region METHODS

        void Start(string strIPAddress, int nPort, Boolean bEnableLoopbackFastPath = false);

        void Stop();

        void SetInitializationCompleted(string strClientID);

        void SendMessage(string strClientID, string strMessage);

        void SendData(string strClientID, string strMessage, byte[] refData);

        /// <summary>
        /// The returned ID is passed, with the same client ID, to UnregisterBinding.
        /// </summary>
        Int64 RegisterBinding(string strClientID, string strRegExpr, BindingCallback dlgCallback);

        void UnregisterBinding(string strClientID, Int64 nID);


        #endregion
    }
}

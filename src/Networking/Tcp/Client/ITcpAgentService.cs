/*
 * Declares the client-side TCP agent contract, resolvable through the services locator: connect to
 * an address and port, send messages, data or requests with a result callback, and register
 * callbacks under an expression string, removable by the returned ID.
 */
using System;

namespace Lordenex.Toolkit.Networking.Tcp.Client
{
    public interface ITcpAgentService : Lordenex.Toolkit.ServicesLocator.IServicesProvider
    {
        #region METHODS

        void SetInitializationCompleted();

        void SendMessage(string strMessage);

        void SendData(string strMessage, byte[] refData);

        void SendGetRequest(string strMessage, Action<string> dlgResultDelegate);

        Boolean Connect(string strIPAddress, int nPort, Boolean bEnableLoopbackFastPath = false);

        void Stop();

        Int64 RegisterBinding(string strRegExpr, BindingCallback dlgCallback);

        void UnregisterBinding(Int64 nID);

        #endregion
    }
}

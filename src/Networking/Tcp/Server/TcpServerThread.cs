/*
 * Accepts TCP clients on one address and port and keeps one listener per client ID, so server
 * calls addressed by ID reach the right connection. The constructor starts listening at once and
 * marks the server running. Run then polls for pending connections until that flag is cleared,
 * reads each client's ID as its first string, and registers a new TcpServerClientListener under
 * it. The per-ID methods lock the client map and do nothing, or return -1, for an unknown ID.
 * HandleClientDisconnection removes an entry only if it still holds the listener that was lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lordenex.Toolkit.Networking.Tcp.Server
{
    public class TcpServerThread
    {
        #region PROPERTIES

        protected TcpServerService m_refServer;

        protected TcpListener m_refServerListener;

        protected int m_nPort;

        protected Boolean m_bEnableLoopbackFastPath;

        /// <summary>
        /// Written by Run and HandleClientDisconnection and read by the per-ID methods, which may
        /// run on different threads, so each access locks on this dictionary itself.
        /// </summary>
        protected Dictionary<string, TcpServerClientListener> m_refClientsThread = new Dictionary<string, TcpServerClientListener>();

        protected string m_strIpAddress = "";

        #endregion

        #region CONSTRUCTORS

        public TcpServerThread(TcpServerService refServer, string strIPAddress, int nPort, Boolean bEnableLoopbackFastPath)
        {
            m_refServer = refServer;
            m_strIpAddress = strIPAddress;
            m_nPort = nPort;
            m_bEnableLoopbackFastPath = bEnableLoopbackFastPath;

            // Listen before Start returns, so that an agent can connect right after it.
            if (m_strIpAddress.ToLower() == "localhost")
            {
                // Only the name localhost, in any letter case, binds the IPv4 loopback.
                m_refServerListener = new TcpListener(IPAddress.Loopback, m_nPort);

                if (m_bEnableLoopbackFastPath)
                {
                    byte[] arrOptionInValue = BitConverter.GetBytes(1);
                    const int SIO_LOOPBACK_FAST_PATH = -1744830448;
                    // If the option cannot be set, the failure is only logged and the listener
                    // still starts without it.
                    try
                    {
                        m_refServerListener.Server.IOControl(SIO_LOOPBACK_FAST_PATH, arrOptionInValue, null);
                    }
                    catch (SystemException)
                    {
                        Console.WriteLine("Setting Loopback Fast Path Failed");
                    }
                }
            }
            else
            {
                // Any other value, including a host name other than localhost, must be a literal
                // address, or IPAddress.Parse throws FormatException.
                m_refServerListener = new TcpListener(IPAddress.Parse(m_strIpAddress), m_nPort);
            }

            // Start binds the socket and begins queuing connections; if the port is taken it
            // throws before the running flag below is set.
            m_refServerListener.Start();

            // Run loops only while this flag is true, so it must be set before Run starts, or the
            // loop exits at once and stops the listener.
            m_refServer.IsServerRunning = true;
        }

        #endregion

        #region METHODS

        /// <summary>
        /// Like the other per-ID methods, this forwards to the client's listener while holding the
        /// map lock, so an entry cannot be removed mid-call.
        /// </summary>
        public void SetInitializationCompleted(string strClientID)
        {
            lock (m_refClientsThread)
            {
                if (m_refClientsThread.ContainsKey(strClientID))
                {
                    m_refClientsThread[strClientID].SetInitializationCompleted();
                }
            }
        }

        public void SendMessage(string strClientID, string strMessage)
        {
            lock (m_refClientsThread)
            {
                if (m_refClientsThread.ContainsKey(strClientID))
                {
                    m_refClientsThread[strClientID].SendMessage(strMessage);
                }
            }
        }

        public void SendData(string strClientID, string strMessage, byte[] refData)
        {
            lock (m_refClientsThread)
            {
                if (m_refClientsThread.ContainsKey(strClientID))
                {
                    m_refClientsThread[strClientID].SendData(strMessage, refData);
                }
            }
        }

        public long RegisterBinding(string strClientID, string strRegExpr, BindingCallback dlgCallback)
        {
            lock (m_refClientsThread)
            {
                if (m_refClientsThread.ContainsKey(strClientID))
                {
                    return m_refClientsThread[strClientID].RegisterBinding(strRegExpr, dlgCallback);
                }
            }
            // -1 signals that no client is registered under the ID, so no binding was made.
            return -1;
        }

        public void UnregisterBinding(string strClientID, long nID)
        {
            lock (m_refClientsThread)
            {
                if (m_refClientsThread.ContainsKey(strClientID))
                {
                    m_refClientsThread[strClientID].UnregisterBinding(nID);
                }
            }
        }


        /// <summary>
        /// Example: a client connects as listener L1, reconnects under the same ID as L2, which
        /// replaces L1 in the map, and then L1 reports its loss; the reference check leaves L2 in
        /// place.
        /// </summary>
        public void HandleClientDisconnection(string strClientID, TcpServerClientListener refClientListener)
        {
            lock (m_refClientsThread)
            {
                // A client that reconnected under this ID keeps it when its old connection is lost.
                if (m_refClientsThread.ContainsKey(strClientID) && m_refClientsThread[strClientID] == refClientListener)
                {
                    m_refClientsThread.Remove(strClientID);
                }
            }
        }

        #endregion


        #region THREAD

        public void Run()
        {
            TcpClient refClient = null;

            NetworkStream refClientStream = null;
            while (m_refServer.IsServerRunning)
            {
                // Checking Pending instead of blocking in AcceptTcpClient lets the loop recheck
                // IsServerRunning every 10 ms, so clearing the flag ends it after at most one
                // sleep or one ID read.
                if (!m_refServerListener.Pending())
                {
                    // Wait
                    System.Threading.Thread.Sleep(10);
                    continue;
                }

                refClient = m_refServerListener.AcceptTcpClient();
                // Both socket buffers are set to 1024 bytes and Nagle's algorithm is turned off,
                // so small messages go out without waiting to be batched.
                refClient.ReceiveBufferSize = 1024;
                refClient.SendBufferSize = 1024;
                refClient.NoDelay = true;

                refClientStream = refClient.GetStream();

                // Wait a bounded time for the ID, so that a silent client holds up no other; Listen clears it.
                refClient.ReceiveTimeout = 5000;

                string strClientID = "";

                try
                {
                    // The ID is the first string the client sends, read with
                    // TcpClientListener.ReadString; a read timeout on a NetworkStream surfaces as
                    // IOException.
                    TcpClientListener.ReadString(refClientStream, out strClientID);
                }
                catch (IOException)
                {
                    // No ID in time, drop this client.
                    refClient.Close();
                    continue;
                }

                lock (m_refClientsThread)
                {
                    TcpServerClientListener refClientListener = new TcpServerClientListener(m_refServer, refClient, strClientID);
                    // Indexer assignment replaces any listener already stored under this ID, so a
                    // reconnecting client takes over its entry.
                    m_refClientsThread[strClientID] = refClientListener;
                    refClientListener.Start();
                }
            }

            // Runs only after the flag is cleared; it closes the listening socket, while accepted
            // clients stay with their own listeners.
            m_refServerListener.Stop();
        }

        #endregion
    }
}

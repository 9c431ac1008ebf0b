/*
 * Runs a fresh server on a free loopback port for each test instance and stops its tracked agents,
 * then the server, in Dispose. The Connect helper starts a named agent, waits for the server's
 * ClientConnected event for that name, and can mark initialization complete on both sides. Network
 * callbacks hand results to the test thread through BlockingCollection or reset events, each
 * awaited with a timeout. Some tests write raw frames with TcpClient. Each string is a four-byte
 * length followed by its bytes and a zero byte, as "zeta" is sent with 0,0,0,5.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lordenex.Toolkit.Networking.Tcp;
using Lordenex.Toolkit.Networking.Tcp.Client;
using Lordenex.Toolkit.Networking.Tcp.Server;
using Xunit;

namespace Lordenex.Toolkit.Tests
{
    /// <summary>
    /// Runs a server and its agents on localhost, each test on a free port; stops the agents, then the server.
    /// </summary>
    public class TcpMessagingTests : IDisposable
    {
        /// <summary>
        /// How long a test waits for a delivery, in milliseconds.
        /// </summary>
        private const int c_nWait = 5000;

        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own server and port.
        /// </summary>
        private TcpServerService m_refServer = new TcpServerService();

        /// <summary>
        /// Each agent created is kept here so Dispose stops it even after a failed assertion.
        /// </summary>
        private List<TcpAgentService> m_lstAgents = new List<TcpAgentService>();

        private int m_nPort;

        public TcpMessagingTests()
        {
            m_nPort = FreePort();
            m_refServer.Start( "localhost", m_nPort );
        }

        public void Dispose()
        {
            foreach( TcpAgentService refAgent in m_lstAgents )
            {
                refAgent.Stop();
            }
            m_refServer.Stop();
        }

        /// <summary>
        /// Returns a port where nothing listens.
        /// </summary>
        private static int FreePort()
        {
            // Port 0 makes the OS choose an unused port. The listener is stopped after reading the
            // port so the server can bind it.
            TcpListener refProbe = new TcpListener( IPAddress.Loopback, 0 );
            refProbe.Start();
            int nPort = ( (IPEndPoint)refProbe.LocalEndpoint ).Port;
            refProbe.Stop();
            return nPort;
        }

        /// <summary>
        /// Connects an agent and waits until the server has it.
        /// </summary>
        private TcpAgentService Connect( string strName, bool bInitialize = true )
        {
            ManualResetEventSlim refConnected = new ManualResetEventSlim();
            // The server raises this event for every connection, so the name filter keeps other
            // agents from setting this wait.
            m_refServer.ClientConnected += ( refSender, refArgs ) => { if( refArgs.ClientID == strName ) refConnected.Set(); };

            TcpAgentService refAgent = new TcpAgentService( strName );
            Assert.True( refAgent.Connect( "localhost", m_nPort ) );
            m_lstAgents.Add( refAgent );
            // Waiting here ensures the server knows the name before a test registers bindings for
            // it.
            Assert.True( refConnected.Wait( c_nWait ) );

            // Passing false leaves initialization to the test, as
            // NothingIsHandedOnBeforeInitializationCompletes needs.
            if( bInitialize == true )
            {
                refAgent.SetInitializationCompleted();
                m_refServer.SetInitializationCompleted( strName );
            }
            return refAgent;
        }

        [Fact]
        public void AgentConnectsAndParts()
        {
            BlockingCollection<string> lstDisconnected = new BlockingCollection<string>();
            m_refServer.ClientDisconnected += ( refSender, refArgs ) => lstDisconnected.Add( refArgs.ClientID );

            TcpAgentService refAgent = Connect( "alpha" );
            ManualResetEventSlim refLost = new ManualResetEventSlim();
            refAgent.ConnectionLost += ( refSender, refArgs ) => refLost.Set();

            // Stopping the agent is expected to raise ConnectionLost on the agent and
            // ClientDisconnected on the server with its name.
            refAgent.Stop();

            Assert.True( refLost.Wait( c_nWait ) );
            Assert.True( lstDisconnected.TryTake( out string strName, c_nWait ) );
            Assert.Equal( "alpha", strName );

            // Nothing listens on a fresh free port, so Connect is expected to return false rather
            // than throw.
            Assert.False( new TcpAgentService( "nobody" ).Connect( "127.0.0.1", FreePort() ) );
        }

        [Fact]
        public void TheNameIsReadWholeAndASilentClientHoldsUpNoOther()
        {
            BlockingCollection<string> lstConnected = new BlockingCollection<string>();
            m_refServer.ClientConnected += ( refSender, refArgs ) => lstConnected.Add( refArgs.ClientID );

            // The length prefix of "zeta" arrives in two pieces.
            using TcpClient refPieces = new TcpClient( "127.0.0.1", m_nPort ) { NoDelay = true };
            refPieces.GetStream().Write( new byte[] { 0, 0 } );
            Thread.Sleep( 200 );
            refPieces.GetStream().Write( new byte[] { 0, 5 } );
            // Length 5 covers the four letters plus the trailing zero byte.
            refPieces.GetStream().Write( Encoding.ASCII.GetBytes( "zeta\0" ) );
            Assert.True( lstConnected.TryTake( out string strName, c_nWait ) );
            Assert.Equal( "zeta", strName );

            // A client that connects and sends nothing is dropped in time, and the next one is heard.
            using TcpClient refSilent = new TcpClient( "127.0.0.1", m_nPort );
            Thread.Sleep( 200 );
            TcpAgentService refAgent = new TcpAgentService( "eta" );
            m_lstAgents.Add( refAgent );
            Assert.True( refAgent.Connect( "localhost", m_nPort ) );
            // eta connects while the silent client is still open. The test passes only if eta's
            // name is read within 10 s, twice the usual wait.
            Assert.True( lstConnected.TryTake( out strName, 2 * c_nWait ) );
            Assert.Equal( "eta", strName );
        }

        [Fact]
        public void APeerGoneInTheMiddleOfADataBlockIsDisconnected()
        {
            BlockingCollection<string> lstDisconnected = new BlockingCollection<string>();
            m_refServer.ClientDisconnected += ( refSender, refArgs ) => lstDisconnected.Add( refArgs.ClientID );

            using( TcpClient refPeer = new TcpClient( "127.0.0.1", m_nPort ) )
            {
                NetworkStream refStream = refPeer.GetStream();
                // Frames a data message by hand: the agent name, the data message type, the
                // binding name, and the block length as text.
                TcpClientListener.WriteString( refStream, "theta" );
                TcpClientListener.WriteString( refStream, MessageTypes.c_strDataMessage );
                TcpClientListener.WriteString( refStream, "blob" );
                TcpClientListener.WriteString( refStream, "1000" );
                // Only 10 of the announced 1000 bytes are written before the using block closes
                // the socket.
                refStream.Write( new byte[ 10 ] );
            }

            Assert.True( lstDisconnected.TryTake( out string strName, c_nWait ) );
            Assert.Equal( "theta", strName );
        }

        [Fact]
        public void AReconnectedAgentKeepsItsNameWhenTheOldConnectionDrops()
        {
            TcpAgentService refOld = Connect( "iota" );
            // A second connection under the same name while the first is still open.
            TcpAgentService refNew = Connect( "iota" );
            BlockingCollection<string> lstDisconnected = new BlockingCollection<string>();
            m_refServer.ClientDisconnected += ( refSender, refArgs ) => lstDisconnected.Add( refArgs.ClientID );
            BlockingCollection<string> lstGot = new BlockingCollection<string>();
            refNew.RegisterBinding( "^hi$", ( strMessage, arrParameters, refData ) => lstGot.Add( strMessage ) );

            refOld.Stop();
            // Waiting for the old connection's disconnect makes the following send happen after it
            // is gone.
            Assert.True( lstDisconnected.TryTake( out string strName, c_nWait ) );

            m_refServer.SendMessage( "iota", "hi" );
            // Delivery to refNew shows the name still maps to the newer connection.
            Assert.True( lstGot.TryTake( out strName, c_nWait ) );
        }

        [Fact]
        public void AnAgentLeavingDuringALongSendLeavesTheServerRunning()
        {
            TcpAgentService refGone = Connect( "kappa" );
            BlockingCollection<string> lstDisconnected = new BlockingCollection<string>();
            m_refServer.ClientDisconnected += ( refSender, refArgs ) => lstDisconnected.Add( refArgs.ClientID );

            // 8000000 bytes, and the 50 ms pause lets the send start before the agent stops.
            m_refServer.SendData( "kappa", "blob", new byte[ 8000000 ] );
            Thread.Sleep( 50 );
            refGone.Stop();
            Assert.True( lstDisconnected.TryTake( out string strName, c_nWait ) );

            // A new agent that connects and is heard shows the server survived the broken send.
            TcpAgentService refNext = Connect( "lambda" );
            BlockingCollection<string> lstGot = new BlockingCollection<string>();
            m_refServer.RegisterBinding( "lambda", "^hi$", ( strMessage, arrParameters, refData ) => lstGot.Add( strMessage ) );
            refNext.SendMessage( "hi" );
            Assert.True( lstGot.TryTake( out strName, c_nWait ) );
        }

        [Fact]
        public void TextsReachMatchingBindingsWithTheirGroups()
        {
            TcpAgentService refAgent = Connect( "beta" );
            BlockingCollection<string[]> lstServerGot = new BlockingCollection<string[]>();
            // RegisterBinding returns an id that UnregisterBinding takes. Handlers get only the
            // capture groups, so "ping one 1" gives ["one", "1"].
            long nPing = m_refServer.RegisterBinding( "beta", @"^ping (\w+) (\d+)$", ( strMessage, arrParameters, refData ) => lstServerGot.Add( arrParameters ) );
            m_refServer.RegisterBinding( "beta", "^done$", ( strMessage, arrParameters, refData ) => lstServerGot.Add( new[] { strMessage } ) );
            BlockingCollection<string[]> lstAgentGot = new BlockingCollection<string[]>();
            refAgent.RegisterBinding( @"^hello (\w+)$", ( strMessage, arrParameters, refData ) => lstAgentGot.Add( arrParameters ) );

            refAgent.SendMessage( "ping one 1" );
            Assert.True( lstServerGot.TryTake( out string[] arrGot, c_nWait ) );
            Assert.Equal( new[] { "one", "1" }, arrGot );

            m_refServer.SendMessage( "beta", "hello beta" );
            Assert.True( lstAgentGot.TryTake( out arrGot, c_nWait ) );
            Assert.Equal( new[] { "beta" }, arrGot );

            // An unregistered binding and a text that matches nothing call no one; "done" arrives after them.
            m_refServer.UnregisterBinding( "beta", nPing );
            refAgent.SendMessage( "ping two 2" );
            refAgent.SendMessage( "pong" );
            refAgent.SendMessage( "done" );
            // Because "ping two 2" and "pong" were sent first, getting "done" as the very next
            // item shows that neither reached a binding.
            Assert.True( lstServerGot.TryTake( out arrGot, c_nWait ) );
            Assert.Equal( new[] { "done" }, arrGot );
        }

        [Fact]
        public void DataLargerThanOneReadArrivesWhole()
        {
            TcpAgentService refAgent = Connect( "gamma" );
            // 70000 random bytes from fixed seed 7, so a failing run can be reproduced.
            byte[] arrSent = new byte[ 70000 ];
            new Random( 7 ).NextBytes( arrSent );
            BlockingCollection<byte[]> lstGot = new BlockingCollection<byte[]>();
            // One collection serves both directions; each is checked before the next send, so
            // results do not mix.
            m_refServer.RegisterBinding( "gamma", "^blob$", ( strMessage, arrParameters, refData ) => lstGot.Add( ( (TcpDataProvider)refData ).GetSafeBuffer() ) );
            refAgent.RegisterBinding( "^blob$", ( strMessage, arrParameters, refData ) => lstGot.Add( ( (TcpDataProvider)refData ).GetSafeBuffer() ) );

            refAgent.SendData( "blob", arrSent );
            Assert.True( lstGot.TryTake( out byte[] arrGot, c_nWait ) );
            Assert.Equal( arrSent, arrGot );

            m_refServer.SendData( "gamma", "blob", arrSent );
            Assert.True( lstGot.TryTake( out arrGot, c_nWait ) );
            Assert.Equal( arrSent, arrGot );
        }

        [Fact]
        public void GetRequestGetsTheServersResult()
        {
            TcpAgentService refAgent = Connect( "delta" );
            // For a get request, refData is a TcpResultProvider, and the text passed to SendResult
            // reaches the agent's callback: "whois delta" yields "agent delta".
            m_refServer.RegisterBinding( "delta", @"^whois (\w+)$", ( strMessage, arrParameters, refData ) => ( (TcpResultProvider)refData ).SendResult( "agent " + arrParameters[ 0 ] ) );
            BlockingCollection<string> lstResults = new BlockingCollection<string>();

            refAgent.SendGetRequest( "whois delta", strResult => lstResults.Add( strResult ) );

            Assert.True( lstResults.TryTake( out string strResult, c_nWait ) );
            Assert.Equal( "agent delta", strResult );
        }

        [Fact]
        public void NothingIsHandedOnBeforeInitializationCompletes()
        {
            // Initialization is left incomplete on both sides.
            TcpAgentService refAgent = Connect( "epsilon", false );
            BlockingCollection<string> lstGot = new BlockingCollection<string>();
            m_refServer.RegisterBinding( "epsilon", "^step", ( strMessage, arrParameters, refData ) => lstGot.Add( strMessage ) );

            // The agent holds what it sends until its own initialization, the server what it receives until its.
            refAgent.SendMessage( "step 1" );
            refAgent.SetInitializationCompleted();
            refAgent.SendMessage( "step 2" );
            BlockingCollection<byte[]> lstData = new BlockingCollection<byte[]>();
            m_refServer.RegisterBinding( "epsilon", "^blob$", ( strMessage, arrParameters, refData ) => lstData.Add( ( (TcpDataProvider)refData ).GetSafeBuffer() ) );
            refAgent.SendData( "blob", new byte[] { 1, 2, 3 } );
            refAgent.SendData( "blob", new byte[] { 4, 5, 6 } );
            // Nothing arrives within 500 ms while the server has not completed initialization.
            Assert.False( lstGot.TryTake( out string strGot, 500 ) );

            // The held texts are then handed on in send order: "step 1", held by the agent, comes
            // before "step 2".
            m_refServer.SetInitializationCompleted( "epsilon" );
            Assert.True( lstGot.TryTake( out strGot, c_nWait ) );
            Assert.Equal( "step 1", strGot );
            Assert.True( lstGot.TryTake( out strGot, c_nWait ) );
            Assert.Equal( "step 2", strGot );

            // Each data block held meanwhile keeps its own bytes.
            Assert.True( lstData.TryTake( out byte[] arrGot, c_nWait ) );
            // Checking each block shows the second block did not overwrite the first while both
            // were held.
            Assert.Equal( new byte[] { 1, 2, 3 }, arrGot );
            Assert.True( lstData.TryTake( out arrGot, c_nWait ) );
            Assert.Equal( new byte[] { 4, 5, 6 }, arrGot );
        }
    }
}

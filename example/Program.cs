/*
 * Runs a TCP server and one agent on localhost, registers both in the services locator, then runs
 * three exchanges. The agent sends a Parcel serialized to XML as a data block, asks with a get
 * request what the server received, and receives a welcome text. One AutoResetEvent paces the
 * flow: each handler sets it, and the main thread waits up to 5000 ms per step. The exit code is 0
 * only if every step was signalled in time.
 */
using System;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Example;
using Lordenex.Toolkit.Networking.Tcp;
using Lordenex.Toolkit.Networking.Tcp.Client;
using Lordenex.Toolkit.Networking.Tcp.Server;
using Lordenex.Toolkit.Serializer;
using Lordenex.Toolkit.ServicesLocator;

// Usage: dotnet run --project example -- [PORT] [AGENT NAME] [PARCEL CONTENT] [PARCEL WEIGHT]
int nPort = args.Length > 0 ? int.Parse( args[ 0 ] ) : 47100;
string strName = args.Length > 1 ? args[ 1 ] : "courier";
// Missing arguments fall back to defaults, so with no arguments the parcel holds books weighing 3.
Parcel refParcel = new Parcel { Content = args.Length > 2 ? args[ 2 ] : "books", Weight = args.Length > 3 ? long.Parse( args[ 3 ] ) : 3 };

// The server, on localhost.
TcpServerService refServerService = new TcpServerService();
ManualResetEventSlim refConnected = new ManualResetEventSlim();
// Subscribed before Start and Connect, so the server's event for this agent cannot be missed.
refServerService.ClientConnected += ( refSender, refArgs ) => refConnected.Set();
refServerService.Start( "localhost", nPort );
ServicesLocator.Instance.Register<ITcpServerService>( refServerService );

// The agent.
TcpAgentService refAgentService = new TcpAgentService( strName );
// The wait runs only if Connect succeeded, and it holds off name-keyed bindings until the server
// knows the agent. Either failure stops the server and exits with 1.
if( refAgentService.Connect( "localhost", nPort ) == false || refConnected.Wait( 5000 ) == false )
{
    Console.WriteLine( "The agent could not connect to port " + nPort );
    refServerService.Stop();
    return 1;
}
ServicesLocator.Instance.Register<ITcpAgentService>( refAgentService );

ITcpServerService refServer = ServicesLocator.Instance.Get<ITcpServerService>();
ITcpAgentService refAgent = ServicesLocator.Instance.Get<ITcpAgentService>();
// Auto-reset, so each Set releases one WaitOne and a step's signal is consumed by its own wait.
AutoResetEvent refStep = new AutoResetEvent( false );

// The server turns a parcel back into an object, and tells what it received when asked.
Parcel refReceived = null;
refServer.RegisterBinding( strName, "^parcel$", ( strMessage, arrParameters, refData ) =>
{
    string strXml = Encoding.UTF8.GetString( ( (TcpDataProvider)refData ).GetSafeBuffer() );
    // The Parcel assembly is passed so the type named in the XML can be resolved.
    refReceived = (Parcel)GenericDeserializer.Deserialize( XElement.Parse( strXml ), typeof( Parcel ).Assembly );
    Console.WriteLine( "Server received: " + refReceived.Content + ", " + refReceived.Weight + " kg" );
    refStep.Set();
} );
// refReceived is set by the parcel binding, and the main flow waits for that step before sending
// this request.
refServer.RegisterBinding( strName, "^what did you receive$", ( strMessage, arrParameters, refData ) =>
    ( (TcpResultProvider)refData ).SendResult( "a parcel of " + refReceived.Content + ", " + refReceived.Weight + " kg" ) );
// The capture group fills arrParameters[0], so "Welcome courier" gives "courier".
refAgent.RegisterBinding( "^Welcome (.+)$", ( strMessage, arrParameters, refData ) =>
{
    Console.WriteLine( "Agent greeted as: " + arrParameters[ 0 ] );
    refStep.Set();
} );
// Both sides are marked initialized only after all bindings exist; the tests show traffic is held
// until then.
refServer.SetInitializationCompleted( strName );
refAgent.SetInitializationCompleted();

// One timed-out wait clears bDone for good, but the remaining steps still run.
bool bDone = true;
refAgent.SendData( "parcel", Encoding.UTF8.GetBytes( GenericSerializer.Serialize( refParcel ).ToString() ) );
bDone &= refStep.WaitOne( 5000 );
refAgent.SendGetRequest( "what did you receive", strAnswer =>
{
    Console.WriteLine( "Server answered: " + strAnswer );
    refStep.Set();
} );
bDone &= refStep.WaitOne( 5000 );
refServer.SendMessage( strName, "Welcome " + strName );
bDone &= refStep.WaitOne( 5000 );

// Agents first, then the server.
refAgent.Stop();
refServer.Stop();
return bDone ? 0 : 1;

namespace Example
{
    /// <summary>
    /// The example's own DTO, sent serialized from the agent to the server.
    /// </summary>
    public class Parcel
    {
        public string Content;
        public long Weight;
    }
}

/*
 * Exercises the shared ServicesLocator singleton with a TcpServerService registered under its
 * interface. It checks lookup, a second registration that throws and leaves the first in place, a
 * lookup of an absent service that throws, and removal.
 */
using System;
using Lordenex.Toolkit.Networking.Tcp.Client;
using Lordenex.Toolkit.Networking.Tcp.Server;
using Xunit;

namespace Lordenex.Toolkit.Tests
{
    using Lordenex.Toolkit.ServicesLocator;

    public class ServicesLocatorTests
    {
        [Fact]
        public void RegisteredServicesAreFoundUntilUnregistered()
        {
            ServicesLocator refLocator = ServicesLocator.Instance;
            TcpServerService refServer = new TcpServerService();
            refLocator.Register<ITcpServerService>( refServer );
            try
            {
                Assert.Same( refServer, refLocator.Get<ITcpServerService>() );
                Assert.True( refLocator.HasService<ITcpServerService>() );
                Assert.False( refLocator.HasService<ITcpAgentService>() );

                // The locator throws a plain Exception, so Assert.Throws<Exception> matches it
                // exactly.
                Exception refTwice = Assert.Throws<Exception>( () => refLocator.Register<ITcpServerService>( new TcpServerService() ) );
                Assert.Equal( "Services provider already defined !", refTwice.Message );
                Assert.Same( refServer, refLocator.Get<ITcpServerService>() );

                Exception refMissing = Assert.Throws<Exception>( () => refLocator.Get<ITcpAgentService>() );
                Assert.Equal( "No provider defined for this service !", refMissing.Message );
            }
            finally
            {
                // Runs even if an assertion fails, so the process-wide singleton is left empty for
                // other tests.
                refLocator.Unregister<ITcpServerService>();
            }
            Assert.False( refLocator.HasService<ITcpServerService>() );
        }
    }
}

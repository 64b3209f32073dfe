/*
 * Tests Client's service helpers against a BasicHttpBinding echo service that the test hosts on a
 * free loopback port. A normal reply, an address with no listener and a FaultException from the
 * service each map to an ErrorTypeEnumeration value, and the result keeps the exception. The
 * request-base helpers are checked for copying the tenant and instance IDs and for throwing
 * NotSupportedException when given a registry address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Drarotro.Core.CloudServices;
using Drarotro.Core.CloudServices.ServiceModel;
using Xunit;

namespace Drarotro.Tests.CloudServices
{
    [ServiceContract]
    public interface IEchoService
    {
        [OperationContract]
        string Echo(string text);
    }

    public class EchoService : IEchoService
    {
        public string Echo(string text)
        {
            // The text "fault" makes the service throw FaultException, which WCF sends back to the
            // caller as a SOAP fault.
            if (text == "fault")
                throw new FaultException("refused by the service");
            return "echo: " + text;
        }
    }

    public class ClientTests
    {
        internal static Uri FreeAddress()
        {
            // Binding port 0 and stopping at once yields a port that was free a moment ago, though
            // another process could still take it before it is used.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new Uri("http://127.0.0.1:" + port + "/echo");
        }

        private static InvokeServiceOperationResult<string> CallHosted(string text)
        {
            Uri address = FreeAddress();
            using (var host = new ServiceHost(typeof(EchoService)))
            using (var factory = new ChannelFactory<IEchoService>(new BasicHttpBinding()))
            {
                host.AddServiceEndpoint(typeof(IEchoService), new BasicHttpBinding(), address);
                host.Open();
                try
                {
                    // The host is closed in finally so its port is released even if the call
                    // throws; errors come back inside the result rather than as exceptions.
                    return Client.InvokeServiceOperation(factory, new EndpointAddress(address), channel => channel.Echo(text));
                }
                finally { host.Close(); }
            }
        }

        [Fact]
        public void InvokeServiceOperation_ReturnsTheResponse()
        {
            var result = CallHosted("hello");

            Assert.Equal(ErrorTypeEnumeration.None, result.ErrorType);
            Assert.Equal("echo: hello", result.Response);
        }

        [Fact]
        public void InvokeServiceOperation_NoListener_IsCommunicationException()
        {
            using (var factory = new ChannelFactory<IEchoService>(new BasicHttpBinding()))
            {
                // Nothing listens at the new address, so the channel fails with
                // EndpointNotFoundException, and the result classes that as
                // CommunicationException.
                var result = Client.InvokeServiceOperation(factory, new EndpointAddress(FreeAddress()), channel => channel.Echo("hello"));

                Assert.Equal(ErrorTypeEnumeration.CommunicationException, result.ErrorType);
                Assert.IsType<EndpointNotFoundException>(result.Exception);
            }
        }

        [Fact]
        public void InvokeServiceOperation_FaultFromTheService_IsServiceFault()
        {
            var result = CallHosted("fault");

            Assert.Equal(ErrorTypeEnumeration.ServiceFault, result.ErrorType);
            // IsAssignableFrom accepts FaultException itself or any type derived from it.
            Assert.IsAssignableFrom<FaultException>(result.Exception);
        }

        [Fact]
        public void CreateRemoteConnectorRequestBase_SetsTenantAndInstance()
        {
            Guid tenantId = Guid.NewGuid(), instanceId = Guid.NewGuid();

            RequestBase request = Client.CreateRemoteConnectorRequestBase<RequestBase>(tenantId, instanceId);

            Assert.Equal(tenantId, request.TenantId);
            Assert.Equal(instanceId, request.InstanceId);
        }

        [Fact]
        public void CreateRemoteConnectorRequestBase_StopsAtTheCertificate()
        {
            var registry = new Uri("https://127.0.0.1:1/OnPremiseRegistryService.svc");

            // The expected NotSupportedException is identified by a fragment of its message.
            var error = Assert.Throws<NotSupportedException>(() => Client.CreateRemoteConnectorRequestBase<RequestBase>(registry, Guid.NewGuid()));
            Assert.Contains("hidden strings", error.Message);
        }
    }
}

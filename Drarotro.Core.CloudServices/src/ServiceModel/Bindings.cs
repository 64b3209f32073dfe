/*
 * Builds the WCF bindings that the client code in this namespace uses to reach connector, remote
 * connector and cloud router endpoints. Every binding is a WS2007HttpBinding with the same reader
 * quotas and message size limit. The bindings differ in the security mode (message security or
 * HTTPS plus a message credential), in the client credential type (certificate or user name) and
 * in whether a security session is negotiated. Each method returns a new binding instance, so a
 * caller can change the one it gets without affecting other callers.
 */
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Drarotro.Core.CloudServices.OnPremiseRegistryService;
using Drarotro.Cloud.Security;

namespace Drarotro.Core.CloudServices.ServiceModel
{
    /// <summary>
    /// Defines some commonly used WCF Bindings.
    /// </summary>
    public static class Bindings
    {
        /// <summary>
        /// 1048576 is 2^20, so each reader quota allows 1 MiB. These are public consts, so C#
        /// copies their values into any assembly that reads them at compile time; changing them
        /// here does not affect such an assembly until it is rebuilt.
        /// </summary>
        public const int ReaderQuotasMaxArrayLength = 1048576;
        public const int ReaderQuotasMaxBytesPerRead = 1048576;
        /// <summary>
        /// Limits XML nesting to 64 levels in a received message; a deeper message is rejected
        /// while it is being read.
        /// </summary>
        public const int ReaderQuotasMaxDepth = 64;
        public const int ReaderQuotasMaxNameTableCharCount = 1048576;
        public const int ReaderQuotasMaxStringContentLength = 1048576;
        /// <summary>
        /// 10485760 is 10 MiB, ten times the per-quota 1 MiB above. The int is cast to long below
        /// because the binding property is a long.
        /// </summary>
        public const int MaxReceivedMessageSize = 10485760;

        /// <summary>
        /// Message-level security with a client certificate. With EstablishSecurityContext off,
        /// each message is secured on its own and no secure-conversation session is set up. With
        /// NegotiateServiceCredential off, the service certificate must already be known to the
        /// client rather than exchanged in a handshake. The Client connector methods attach an X509
        /// endpoint identity for this.
        /// </summary>
        public static Binding ConnectorBinding()
        {
            // SecurityMode.Message secures the SOAP envelope itself, so this binding works over
            // plain HTTP addresses.
            return new WS2007HttpBinding(SecurityMode.Message)
            {
                Security =
                {
                    Message =
                    {
                        ClientCredentialType = MessageCredentialType.Certificate,
                        EstablishSecurityContext = false,
                        NegotiateServiceCredential = false
                    }
                },
                ReaderQuotas =
                {
                    MaxArrayLength = ReaderQuotasMaxArrayLength,
                    MaxBytesPerRead = ReaderQuotasMaxBytesPerRead,
                    MaxDepth = ReaderQuotasMaxDepth,
                    MaxNameTableCharCount = ReaderQuotasMaxNameTableCharCount,
                    MaxStringContentLength = ReaderQuotasMaxStringContentLength
                },
                MaxReceivedMessageSize = (long)MaxReceivedMessageSize,
            };
        }

        /// <summary>
        /// Same as ConnectorBinding except for two flags. Turning on EstablishSecurityContext and
        /// NegotiateServiceCredential makes the first call run a handshake that negotiates the
        /// service credential and sets up a security context token for the calls that follow.
        /// </summary>
        public static Binding ConnectorV8Binding()
        {
            return new WS2007HttpBinding(SecurityMode.Message)
            {
                Security =
                {
                    Message =
                    {
                        ClientCredentialType = MessageCredentialType.Certificate,
                        EstablishSecurityContext = true,
                        NegotiateServiceCredential = true
                    }
                },
                ReaderQuotas =
                {
                    MaxArrayLength = ReaderQuotasMaxArrayLength,
                    MaxBytesPerRead = ReaderQuotasMaxBytesPerRead,
                    MaxDepth = ReaderQuotasMaxDepth,
                    MaxNameTableCharCount = ReaderQuotasMaxNameTableCharCount,
                    MaxStringContentLength = ReaderQuotasMaxStringContentLength
                },
                MaxReceivedMessageSize = (long)MaxReceivedMessageSize,
            };
        }

        /// <summary>
        /// TransportWithMessageCredential puts confidentiality and server authentication on HTTPS,
        /// so the endpoint address must use https. The client certificate travels in the message
        /// instead, because the transport client credential is None.
        /// </summary>
        public static Binding RemoteConnectorBinding()
        {
            return new WS2007HttpBinding(SecurityMode.TransportWithMessageCredential)
            {
                Security =
                {
                    Transport = 
                    {
                        ClientCredentialType = HttpClientCredentialType.None
                    },
                    Message = 
                    {
                        ClientCredentialType = MessageCredentialType.Certificate,
                        EstablishSecurityContext = false,
                        NegotiateServiceCredential = false
                    }
                },
                ReaderQuotas =
                {
                    MaxArrayLength = ReaderQuotasMaxArrayLength,
                    MaxBytesPerRead = ReaderQuotasMaxBytesPerRead,
                    MaxDepth = ReaderQuotasMaxDepth,
                    MaxNameTableCharCount = ReaderQuotasMaxNameTableCharCount,
                    MaxStringContentLength = ReaderQuotasMaxStringContentLength
                },
                MaxReceivedMessageSize = (long)MaxReceivedMessageSize,
            };
        }

        /// <summary>
        /// Same settings as RemoteConnectorBinding. It is kept as a separate method so the cloud
        /// router endpoint configuration can change on its own.
        /// </summary>
        public static Binding CloudRouterExternalEndpointBinding()
        {
            return new WS2007HttpBinding(SecurityMode.TransportWithMessageCredential)
            {
                Security =
                {
                    Transport = 
                    {
                        ClientCredentialType = HttpClientCredentialType.None
                    },
                    Message = 
                    {
                        ClientCredentialType = MessageCredentialType.Certificate,
                        EstablishSecurityContext = false,
                        NegotiateServiceCredential = false
                    }
                },
                ReaderQuotas =
                {
                    MaxArrayLength = ReaderQuotasMaxArrayLength,
                    MaxBytesPerRead = ReaderQuotasMaxBytesPerRead,
                    MaxDepth = ReaderQuotasMaxDepth,
                    MaxNameTableCharCount = ReaderQuotasMaxNameTableCharCount,
                    MaxStringContentLength = ReaderQuotasMaxStringContentLength
                },
                MaxReceivedMessageSize = (long)MaxReceivedMessageSize,
            };
        }

        /// <summary>
        /// HTTPS transport with a user name and password in the message header in place of a client
        /// certificate. The credentials are set on the channel factory by ChannelFactories.
        /// </summary>
        public static Binding CloudRouterExternalAuthenticatedEndpointBinding()
        {
            return new WS2007HttpBinding(SecurityMode.TransportWithMessageCredential)
            {
                Security =
                {
                    Transport =
                    {
                        ClientCredentialType = HttpClientCredentialType.None
                    },
                    Message =
                    {
                        EstablishSecurityContext = false,
                        NegotiateServiceCredential = false,
                        ClientCredentialType = MessageCredentialType.UserName
                    }
                },
                ReaderQuotas =
                {
                    MaxArrayLength = ReaderQuotasMaxArrayLength,
                    MaxBytesPerRead = ReaderQuotasMaxBytesPerRead,
                    MaxDepth = ReaderQuotasMaxDepth,
                    MaxNameTableCharCount = ReaderQuotasMaxNameTableCharCount,
                    MaxStringContentLength = ReaderQuotasMaxStringContentLength
                },
                MaxReceivedMessageSize = (long)MaxReceivedMessageSize,
            };
        }
    }
}

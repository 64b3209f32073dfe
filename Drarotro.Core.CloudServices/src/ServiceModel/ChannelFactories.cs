/*
 * Creates ChannelFactory instances for each binding profile in Bindings and sets their credentials
 * before returning them. Each profile has a parameterless overload that supplies its default
 * binding and an overload that takes any binding. The certificate-based factories present the
 * certificate from CertificateHelper.GetCertificate as the client credential, and all factories
 * check the server certificate with MyX509ServerCertificateValidator. Factories are returned
 * unopened, because WCF credentials can only be changed before Open; the caller opens and disposes
 * them.
 */
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using Drarotro.Cloud.Security;

namespace Drarotro.Core.CloudServices.ServiceModel
{
    public static class ChannelFactories
    {
        /// <summary>
        /// Shortcut that pairs the connector channel factory with Bindings.ConnectorBinding; the
        /// other parameterless overloads below follow the same pattern for their own binding.
        /// </summary>
        public static ChannelFactory<TChannel> ConnectorChannelFactory<TChannel>()
        {
            return ConnectorChannelFactory<TChannel>(Bindings.ConnectorBinding());
        }

        /// <summary>
        /// The binding parameter lets a caller swap in a binding with different settings while
        /// keeping the same credential setup.
        /// </summary>
        public static ChannelFactory<TChannel> ConnectorChannelFactory<TChannel>(Binding binding)
        {
            var channelFactory = new ChannelFactory<TChannel>(binding);

            // When Credentials is null, no client certificate or validator is set and the factory
            // is returned as constructed.
            if (channelFactory.Credentials != null)
            {
                channelFactory.Credentials.ClientCertificate.Certificate = CertificateHelper.GetCertificate();
                // Custom mode hands the decision on whether to accept the service's certificate to
                // the validator on the next line, in place of WCF's built-in chain or peer trust
                // checks.
                channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
                channelFactory.Credentials.ServiceCertificate.Authentication.CustomCertificateValidator = new MyX509ServerCertificateValidator();
            }

            return channelFactory;
        }

        public static ChannelFactory<TChannel> ConnectorV8ChannelFactory<TChannel>()
        {
            return ConnectorV8ChannelFactory<TChannel>(Bindings.ConnectorV8Binding());
        }

        /// <summary>
        /// Credential setup is the same as for the connector factory; only the default binding
        /// differs, and it negotiates a security session.
        /// </summary>
        public static ChannelFactory<TChannel> ConnectorV8ChannelFactory<TChannel>(Binding binding)
        {
            var channelFactory = new ChannelFactory<TChannel>(binding);

            if (channelFactory.Credentials != null)
            {
                channelFactory.Credentials.ClientCertificate.Certificate = CertificateHelper.GetCertificate();
                channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
                channelFactory.Credentials.ServiceCertificate.Authentication.CustomCertificateValidator = new MyX509ServerCertificateValidator();
            }

            return channelFactory;
        }

        public static ChannelFactory<TChannel> RemoteConnectorChannelFactory<TChannel>()
        {
            return RemoteConnectorChannelFactory<TChannel>(Bindings.RemoteConnectorBinding());
        }

        /// <summary>
        /// The client certificate set here goes in the message credential of the HTTPS binding, not
        /// in the TLS handshake.
        /// </summary>
        public static ChannelFactory<TChannel> RemoteConnectorChannelFactory<TChannel>(Binding binding)
        {
            var channelFactory = new ChannelFactory<TChannel>(binding);

            if (channelFactory.Credentials != null)
            {
                channelFactory.Credentials.ClientCertificate.Certificate = CertificateHelper.GetCertificate();
                channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
                channelFactory.Credentials.ServiceCertificate.Authentication.CustomCertificateValidator = new MyX509ServerCertificateValidator();
            }

            return channelFactory;
        }

        public static ChannelFactory<TChannel> CloudRouterExternalEndpointChannelFactory<TChannel>()
        {
            return CloudRouterExternalEndpointChannelFactory<TChannel>(Bindings.CloudRouterExternalEndpointBinding());
        }

        public static ChannelFactory<TChannel> CloudRouterExternalEndpointChannelFactory<TChannel>(Binding binding)
        {
            // The certificate is fetched before the factory is built, so a failure in
            // CertificateHelper happens before any factory exists. Unlike the methods above, this
            // one writes to Credentials without a null check.
            var cert = CertificateHelper.GetCertificate();

            var channelFactory = new ChannelFactory<TChannel>(binding);

            channelFactory.Credentials.ClientCertificate.Certificate = cert;
            channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
            channelFactory.Credentials.ServiceCertificate.Authentication.CustomCertificateValidator = new MyX509ServerCertificateValidator();

            return channelFactory;
        }

        public static ChannelFactory<TChannel> CloudRouterExternalAuthenticatedEndpointChannelFactory<TChannel>(
            string username, string password)
        {
            return CloudRouterExternalAuthenticatedEndpointChannelFactory<TChannel>(
                Bindings.CloudRouterExternalAuthenticatedEndpointBinding(), username, password);
        }

        /// <summary>
        /// Sets no client certificate: the user name and password set here are the client
        /// credential, and the server certificate is still checked by the custom validator.
        /// </summary>
        public static ChannelFactory<TChannel> CloudRouterExternalAuthenticatedEndpointChannelFactory<TChannel>(
            Binding binding, string username, string password)
        {
            var channelFactory = new ChannelFactory<TChannel>(binding);

            channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
            channelFactory.Credentials.ServiceCertificate.Authentication.CustomCertificateValidator = new MyX509ServerCertificateValidator();

            // These values are fixed on the factory, so every channel it creates, including each
            // retry in Client, sends the same user name and password.
            channelFactory.Credentials.UserName.UserName = username;
            channelFactory.Credentials.UserName.Password = password;
            return channelFactory;
        }
    }
}

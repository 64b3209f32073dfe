using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Drarotro.AutoUpdate.Core.Configuration;

namespace Drarotro.AutoUpdate.Engine.Communication
{
    public static class AutoUpdateServiceUtils
    {
        /// <summary>
        /// The binding the web service client is built with: basic HTTP (transport security for an
        /// https address), large enough for the update lists. The configured proxy reaches it as
        /// WebRequest.DefaultWebProxy, which the engine sets with its credentials.
        /// </summary>
        public static Binding MakeWSBinding(string name, ProxyConfiguration proxyConfig, string url)
        {
            BasicHttpBinding binding = new BasicHttpBinding(url.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            binding.Name = name;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;

            return binding;
        }
    }
}

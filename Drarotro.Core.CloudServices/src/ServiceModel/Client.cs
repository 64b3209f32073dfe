/*
 * Runs WCF service calls and reports the outcome as an InvokeServiceOperationResult rather than as
 * an exception. InvokeServiceOperation opens one channel from a given factory, runs the caller's
 * delegate on it and maps known WCF exceptions to an ErrorType and the caught exception. The
 * Invoke*ServiceOperation wrappers each build an endpoint address and a factory for one binding
 * profile, open the factory once, and call InvokeServiceOperation repeatedly until it succeeds,
 * fails with a non-communication error or runs out of retries. The
 * CreateRemoteConnectorRequestBase overloads build request objects stamped with a tenant and an
 * instance id. The instance id is looked up through the on-premise registry service via
 * InvokeCloudServiceOperation.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Drarotro.Core.CloudServices.OnPremiseRegistryService;

namespace Drarotro.Core.CloudServices.ServiceModel
{
    public static class Client
    {
        /// <summary>
        /// Runs executionBlock once on a fresh channel and returns its value in Response. Listed
        /// WCF failures become ErrorType plus Exception on the result. Any other exception,
        /// including one thrown by executionBlock's own code, leaves this method after the finally
        /// block runs.
        /// </summary>
        public static InvokeServiceOperationResult<TResult> InvokeServiceOperation<TChannel, TResult>(
            ChannelFactory<TChannel> channelFactory, 
            EndpointAddress endpointAddress, 
            Func<TChannel, TResult> executionBlock)
        {
            var result = new InvokeServiceOperationResult<TResult>();

            // The proxy that CreateChannel returns implements IClientChannel, so it can be opened,
            // inspected for State, aborted and disposed through that interface. The using block
            // closes it when the call ends.
            using (var channel = (IClientChannel)channelFactory.CreateChannel(endpointAddress))
            {
                try
                {
                    // Opening explicitly, rather than on first use, lets open failures such as
                    // EndpointNotFoundException or a security handshake error fall into the same
                    // catch blocks as call failures.
                    channel.Open();
                    result.Response = executionBlock((TChannel) channel);
                }
                // If an internally recoverable error occurred
                catch (ChannelTerminatedException cte)
                {
                    // Each CommunicationException mapping in this method is what the retrying
                    // wrappers check, so these three cases, and the ones below that get the same
                    // ErrorType, lead to another attempt when retries remain.
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = cte;
                }
                catch (EndpointNotFoundException enfe)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = enfe;
                }
                catch (ServerTooBusyException stbe)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = stbe;
                }

                // If a non-internally recoverable error occurred
                catch (TimeoutException te)
                {
                    // A timeout, a faulted or aborted channel and a protocol error also get
                    // CommunicationException, so the wrappers retry them on a new channel.
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = te;
                }
                catch (CommunicationObjectFaultedException cofe)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = cofe;
                }
                catch (CommunicationObjectAbortedException coae)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = coae;
                }
                catch (ProtocolException pe)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = pe;
                }
                catch (System.ServiceModel.Security.MessageSecurityException mse)
                {
                    // Security failures get their own ErrorType, which is not
                    // CommunicationException. The wrappers therefore stop immediately instead of
                    // retrying a certificate or credential rejection.
                    result.ErrorType = ErrorTypeEnumeration.SecurityException;
                    result.Exception = mse;
                }
                // An exception thrown from the service and desirably forwarded to the client
                catch (FaultException fe)
                {
                    // This catch comes after the more specific handlers and also catches
                    // FaultException<TDetail>. The channel state decides which of the two fault
                    // types is reported. Neither of them is retried by the wrappers.
                    result.ErrorType =
                        channel.State == CommunicationState.Faulted
                            ? ErrorTypeEnumeration.ServiceFaultConnectionFaulted
                            : ErrorTypeEnumeration.ServiceFault;

                    result.Exception = fe;
                }
                finally
                {
                    // A faulted channel throws if it is closed, and the using block's Dispose
                    // would close it and replace the recorded result with that exception. Aborting
                    // first tears it down without the close handshake.
                    if (channel.State == CommunicationState.Faulted)
                    {
                        channel.Abort();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same flow and exception mapping as the Func overload, for operations with no return
        /// value; the result has no Response.
        /// </summary>
        public static InvokeServiceOperationResult InvokeServiceOperation<TChannel>(
            ChannelFactory<TChannel> channelFactory, EndpointAddress endpointAddress, 
            Action<TChannel> executionBlock)
        {
            var result = new InvokeServiceOperationResult();

            using (var channel = (IClientChannel)channelFactory.CreateChannel(endpointAddress))
            {
                try
                {
                    channel.Open();
                    executionBlock((TChannel)channel);
                }
                // If an internally recoverable error occurred
                catch (ChannelTerminatedException cte)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = cte;
                }
                catch (EndpointNotFoundException enfe)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = enfe;
                }
                catch (ServerTooBusyException stbe)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = stbe;
                }

                // If a non-internally recoverable error occurred
                catch (TimeoutException te)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = te;
                }
                catch (CommunicationObjectFaultedException cofe)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = cofe;
                }
                catch (CommunicationObjectAbortedException coae)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = coae;
                }
                catch (ProtocolException pe)
                {
                    result.ErrorType = ErrorTypeEnumeration.CommunicationException;
                    result.Exception = pe;
                }
                catch (System.ServiceModel.Security.MessageSecurityException mse)
                {
                    result.ErrorType = ErrorTypeEnumeration.SecurityException;
                    result.Exception = mse;
                }
                // An exception thrown from the service and desirably forwarded to the client
                catch (FaultException fe)
                {
                    result.ErrorType =
                        channel.State == CommunicationState.Faulted
                            ? ErrorTypeEnumeration.ServiceFaultConnectionFaulted
                            : ErrorTypeEnumeration.ServiceFault;

                    result.Exception = fe;
                }
                finally
                {
                    if (channel.State == CommunicationState.Faulted)
                    {
                        channel.Abort();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Calls a connector endpoint with message-level certificate security. It makes up to retry
        /// + 1 attempts and retries only while the last result's ErrorType is
        /// CommunicationException. For example, retry = 2 with two timeouts and then a success
        /// gives three attempts and returns the success. With rethrowHandledExceptions set, the
        /// last recorded exception is thrown instead of being returned in the result.
        /// </summary>
        public static InvokeServiceOperationResult<TResult> InvokeConnectorServiceOperation<TChannel, TResult>(
            Uri address,
            Func<TChannel, TResult> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult<TResult> result = null;

            // The endpoint identity is built from the same certificate that
            // ConnectorChannelFactory sets as the client certificate. Because the connector
            // binding does not negotiate the service credential, this is where the expected
            // service certificate comes from.
            var endpointAddress = new EndpointAddress(
                address,
                new X509CertificateEndpointIdentity(Cloud.Security.CertificateHelper.GetCertificate()));
            
            // A new factory per call carries the certificate credentials and custom validator. It
            // is disposed when the method returns.
            using (var channelFactory = ChannelFactories.ConnectorChannelFactory<TChannel>())
            {
                // Opened once before the loop so every attempt reuses it. From here on its
                // credentials are read-only.
                channelFactory.Open();

                try
                {
                    // result is null only before the first attempt. After that, any ErrorType
                    // other than CommunicationException, including success, ends the loop. With
                    // retry = 0 the loop runs once.
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            // Backoff grows linearly with the attempt number: 1 s before the
                            // second attempt, 2 s before the third. So retry = 3 can sleep 1 + 2 +
                            // 3 = 6 s in total, blocking the calling thread.
                            System.Threading.Thread.Sleep(1000 * (i));
                            // The callback receives the exception from the attempt that just
                            // failed, before the next attempt starts.
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }
                    
                    // After the loop, result may still hold an error if the retries ran out or a
                    // non-retried error ended the loop; this is the only point where such an error
                    // becomes an exception.
                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    // Reached by the rethrow above or by any exception InvokeServiceOperation does
                    // not map. Abort moves the factory to the closed state, so the using block's
                    // Dispose does not try a graceful close before the exception continues to the
                    // caller.
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Same retry and rethrow flow as InvokeConnectorServiceOperation, but the factory uses
        /// ConnectorV8Binding, which negotiates a security session. Each attempt opens a new
        /// channel and so runs a new handshake.
        /// </summary>
        public static InvokeServiceOperationResult<TResult> InvokeConnectorV8ServiceOperation<TChannel, TResult>(
            Uri address,
            Func<TChannel, TResult> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult<TResult> result = null;

            var endpointAddress = new EndpointAddress(
                address,
                new X509CertificateEndpointIdentity(Cloud.Security.CertificateHelper.GetCertificate()));

            using (var channelFactory = ChannelFactories.ConnectorV8ChannelFactory<TChannel>())
            {
                channelFactory.Open();

                try
                {
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            System.Threading.Thread.Sleep(1000 * (i));
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }

                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Action form of InvokeConnectorServiceOperation: same retry rules, with no Response on
        /// the result.
        /// </summary>
        public static InvokeServiceOperationResult InvokeConnectorServiceOperation<TChannel>(
            Uri address, 
            Action<TChannel> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult result = null;

            var endpointAddress = new EndpointAddress(
                address, 
                new X509CertificateEndpointIdentity(Cloud.Security.CertificateHelper.GetCertificate()));
            
            using (var channelFactory = ChannelFactories.ConnectorChannelFactory<TChannel>())
            {
                channelFactory.Open();

                try
                {
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            System.Threading.Thread.Sleep(1000 * (i));
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }

                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Action form of InvokeConnectorV8ServiceOperation, with the same retry and rethrow rules.
        /// </summary>
        public static InvokeServiceOperationResult InvokeConnectorV8ServiceOperation<TChannel>(
            Uri address, 
            Action<TChannel> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult result = null;

            var endpointAddress = new EndpointAddress(
                address,
                new X509CertificateEndpointIdentity(Cloud.Security.CertificateHelper.GetCertificate()));

            using (var channelFactory = ChannelFactories.ConnectorV8ChannelFactory<TChannel>())
            {
                channelFactory.Open();

                try
                {
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            System.Threading.Thread.Sleep(1000 * (i));
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }

                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Calls the cloud router over HTTPS with a client certificate in the message. Unlike the
        /// connector methods, the address carries no X509 identity; the server is checked through
        /// the transport and the custom certificate validator on the factory.
        /// </summary>
        public static InvokeServiceOperationResult<TResult> InvokeRemoteConnectorServiceOperation<TChannel, TResult>(
            Uri cloudRouterAddress,
            Func<TChannel, TResult> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult<TResult> result = null;

            var endpointAddress = new EndpointAddress(cloudRouterAddress);

            using (var channelFactory = ChannelFactories.RemoteConnectorChannelFactory<TChannel>())
            {
                channelFactory.Open();

                try
                {
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            System.Threading.Thread.Sleep(1000 * (i));
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }

                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Action form of InvokeRemoteConnectorServiceOperation, with the same retry and rethrow
        /// rules.
        /// </summary>
        public static InvokeServiceOperationResult InvokeRemoteConnectorServiceOperation<TChannel>(
            Uri cloudRouterAddress,
            Action<TChannel> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult result = null;

            var endpointAddress = new EndpointAddress(cloudRouterAddress);

            using (var channelFactory = ChannelFactories.RemoteConnectorChannelFactory<TChannel>())
            {
                channelFactory.Open();

                try
                {
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            System.Threading.Thread.Sleep(1000*(i));
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }

                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the cloud router external endpoint factory, which has certificate credentials and
        /// the same HTTPS-plus-message-credential settings as the remote connector one. Retry and
        /// rethrow behave as in the methods above.
        /// </summary>
        public static InvokeServiceOperationResult<TResult> InvokeCloudServiceOperation<TChannel, TResult>(
            Uri address,
            Func<TChannel, TResult> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult<TResult> result = null;

            var endpointAddress = new EndpointAddress(address);

            using (var channelFactory = ChannelFactories.CloudRouterExternalEndpointChannelFactory<TChannel>())
            {
                channelFactory.Open();

                try
                {
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            System.Threading.Thread.Sleep(1000*(i));
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }

                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Action form of the certificate-based InvokeCloudServiceOperation.
        /// </summary>
        public static InvokeServiceOperationResult InvokeCloudServiceOperation<TChannel>(
            Uri address,
            Action<TChannel> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult result = null;

            var endpointAddress = new EndpointAddress(address);

            using (var channelFactory = ChannelFactories.CloudRouterExternalEndpointChannelFactory<TChannel>())
            {
                channelFactory.Open();

                try
                {
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            System.Threading.Thread.Sleep(1000 * (i));
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }

                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// User-name overload of InvokeCloudServiceOperation: username and password are fixed on
        /// the factory, so every retry sends the same credentials. A rejected login surfaces as a
        /// security error or fault, not as CommunicationException, and is therefore not retried.
        /// </summary>
        public static InvokeServiceOperationResult<TResult> InvokeCloudServiceOperation<TChannel, TResult>(
            Uri address,
            string username,
            string password,
            Func<TChannel, TResult> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult<TResult> result = null;

            var endpointAddress = new EndpointAddress(address);

            using (
                var channelFactory =
                    ChannelFactories.CloudRouterExternalAuthenticatedEndpointChannelFactory<TChannel>(
                        username, password))
            {
                channelFactory.Open();

                try
                {
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            System.Threading.Thread.Sleep(1000 * (i));
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }

                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Action form of the user-name InvokeCloudServiceOperation, with the same credential and
        /// retry behaviour.
        /// </summary>
        public static InvokeServiceOperationResult InvokeCloudServiceOperation<TChannel>(
            Uri address,
            string username,
            string password,
            Action<TChannel> executionBlock,
            int retry = 0,
            RetryCallback beforeRetryCallback = null,
            bool rethrowHandledExceptions = false) where TChannel : IClientChannel
        {
            InvokeServiceOperationResult result = null;

            var endpointAddress = new EndpointAddress(address);

            using (var channelFactory = ChannelFactories.CloudRouterExternalAuthenticatedEndpointChannelFactory<TChannel>(
                username, password))
            {
                channelFactory.Open();

                try
                {
                    for (int i = 0; i <= retry && (result == null || result.ErrorType == ErrorTypeEnumeration.CommunicationException); i++)
                    {
                        if (i > 0)
                        {
                            System.Threading.Thread.Sleep(1000 * (i));
                            if (beforeRetryCallback != null) beforeRetryCallback.Invoke(result.Exception);
                        }

                        result = InvokeServiceOperation(channelFactory, endpointAddress, executionBlock);
                    }

                    if (rethrowHandledExceptions && result.ErrorType != ErrorTypeEnumeration.None)
                    {
                        throw result.Exception;
                    }
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a TRequest and stores tenantId and instanceId in members named TenantId and
        /// InstanceId. Public fields are tried first, then properties through HasProperty and
        /// SetPropertyValue, so request types of either shape are covered. A type with neither
        /// member is returned with no ids set.
        /// </summary>
        public static TRequest CreateRemoteConnectorRequestBase<TRequest>(Guid tenantId, Guid instanceId)
        {
            // Activator.CreateInstance<T> needs a public parameterless constructor for reference
            // types and throws MissingMethodException otherwise.
            var request = Activator.CreateInstance<TRequest>();

            // GetField with no binding flags finds public fields only, so private or protected
            // TenantId members are not set here.
            if (request.GetType().GetField("TenantId") != null)
            {
                request.GetType().GetField("TenantId").SetValue(request, tenantId);
            }
            
            if (request.GetType().GetField("InstanceId") != null)
            {
                request.GetType().GetField("InstanceId").SetValue(request, instanceId);
            }
            
            if (request.HasProperty("TenantId"))
            {
                request.SetPropertyValue("TenantId", tenantId);
            }

            if (request.HasProperty("InstanceId"))
            {
                request.SetPropertyValue("InstanceId", instanceId);
            }

            return request;
        }

        /// <summary>
        /// Looks up the instance id for tenantId through the cloud router and returns
        /// default(TRequest), which is null for class types, when no id comes back. Callers must
        /// handle that case.
        /// </summary>
        public static TRequest CreateRemoteConnectorRequestBase<TRequest>(Uri cloudRouterAddress, Guid tenantId)
        {
            // tenantId is always passed as a non-null value, so GetInstanceId always makes the
            // remote call on this path.
            var instanceId = GetInstanceId(cloudRouterAddress, null, tenantId);
            if (instanceId.HasValue)
            {
                return CreateRemoteConnectorRequestBase<TRequest>(tenantId, instanceId.Value);
            }

            return default(TRequest);
        }

        /// <summary>
        /// Same as the overload above, but also sends customerKey to the registry lookup.
        /// </summary>
        public static TRequest CreateRemoteConnectorRequestBase<TRequest>(Uri cloudRouterAddress, Guid tenantId, string customerKey)
        {
            var instanceId = GetInstanceId(cloudRouterAddress, customerKey, tenantId);
            if (instanceId.HasValue)
            {
                return CreateRemoteConnectorRequestBase<TRequest>(tenantId, instanceId.Value);
            }

            return default(TRequest);
        }

        /// <summary>
        /// Asks the on-premise registry service, through the certificate-based cloud router
        /// endpoint, for an instance id. It makes one attempt, with the default retry of 0, and
        /// does not rethrow errors. It returns null when both inputs are empty, when the call
        /// reports any error, or when the service returns null.
        /// </summary>
        private static Guid? GetInstanceId(Uri cloudRouterAddress, string customerKey = null, Guid? tenantId = null)
        {
            Guid? instanceId = null;

            // With an empty customerKey and a null tenantId there is nothing to look up, so no
            // call is made.
            if (!string.IsNullOrEmpty(customerKey) || tenantId != null)
            {
                // The caller's tenant goes into CustomerTenantId, while TenantId is always
                // Constants.DefaultTenantId. The lambda returns the response's Result as the
                // operation's value.
                var result = InvokeCloudServiceOperation<IOnPremiseRegistryServiceChannel, Guid?>(
                    cloudRouterAddress,
                    channel => channel.GetOnPremiseInstanceId(
                                    new GetOnPremiseInstanceIdRequest
                                    {
                                        TenantId = Constants.DefaultTenantId,
                                        OrganizationId = null,
                                        CustomerTenantId = tenantId,
                                        IntanceCustomerKey = customerKey
                                    }).Result);

                // Only a call with no error supplies the id; any mapped failure leaves instanceId
                // null. Exceptions that InvokeCloudServiceOperation does not map still propagate
                // to the caller.
                if (result.ErrorType == ErrorTypeEnumeration.None)
                {
                    instanceId = result.Response;
                }
            }

            return instanceId;
        }
    }
    
}

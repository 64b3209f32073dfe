/*
 * Sends every engine request to the Deployment Center web service through one WCF operation. The
 * caller supplies the binding and endpoint. Request puts the XML string into a RequestRequest
 * message and returns the RequestResult string from the RequestResponse. The wrapper names,
 * wrapper namespaces and member names on the two message contracts decide the SOAP body that goes
 * out and the one that is read back, so renaming any of them changes the wire format.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Runtime.Serialization;

namespace Drarotro.AutoUpdate.Engine.WebService
{
    /// <summary>
    /// WCF client of the Deployment Center web service (IAutoUpdate). Only Request is called: every
    /// request goes through it as an XML envelope built by RequestHandler.
    /// </summary>
    public class AutoUpdateClient : ClientBase<IAutoUpdate>
    {
        /// <summary>
        /// The binding and endpoint are passed in, so this client does not need a named endpoint in
        /// the application's configuration file.
        /// </summary>
        public AutoUpdateClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public string Request(string request)
        {
            // The channel opens on first use. Nothing here catches, so a communication or fault
            // exception from the service reaches the caller as it is.
            return Channel.Request(new RequestRequest { request = request }).RequestResult;
        }
    }

    [MessageContract(WrapperName = "Request", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class RequestRequest
    {
        /// <summary>
        /// With no Name given, the field name request becomes the name of the single element inside
        /// the Request wrapper.
        /// </summary>
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public string request;
    }

    [MessageContract(WrapperName = "RequestResponse", WrapperNamespace = "http://tempuri.org/", IsWrapped = true)]
    public class RequestResponse
    {
        /// <summary>
        /// The reply's body element is matched by this member name, so the field must stay
        /// RequestResult for the result to be read.
        /// </summary>
        [MessageBodyMember(Namespace = "http://tempuri.org/", Order = 0)]
        public string RequestResult;
    }

    // The fault and the messages of the operations nothing here calls: IAutoUpdate names them, so
    // they exist, empty.
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Drarotro.Hesiod.Backend")]
    public class ServiceHandledFault { }

    /// <summary>
    /// Each of these contracts declares no body members, so its message body is empty.
    /// </summary>
    [MessageContract] public class IsClientUpdatedRequest { }
    [MessageContract] public class IsClientUpdatedResponse { }
    [MessageContract] public class GetAvailableApplicationsRequest { }
    [MessageContract] public class GetAvailableApplicationsResponse { }
    [MessageContract] public class GetApplicationUpdatesRequest { }
    [MessageContract] public class GetApplicationUpdatesResponse { }
    [MessageContract] public class DownloadStartedRequest { }
    [MessageContract] public class DownloadStartedResponse { }
    [MessageContract] public class DownloadFinishedRequest { }
    [MessageContract] public class DownloadFinishedResponse { }
    [MessageContract] public class DownloadErrorRequest { }
    [MessageContract] public class DownloadErrorResponse { }
    [MessageContract] public class InstallationStartedRequest { }
    [MessageContract] public class InstallationStartedResponse { }
    [MessageContract] public class InstallationFinishedRequest { }
    [MessageContract] public class InstallationFinishedResponse { }
    [MessageContract] public class InstallationErrorRequest { }
    [MessageContract] public class InstallationErrorResponse { }
    [MessageContract] public class ReleaseStatusRequest { }
    [MessageContract] public class ReleaseStatusResponse { }
}

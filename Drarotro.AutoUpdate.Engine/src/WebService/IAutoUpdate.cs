using System.CodeDom.Compiler;
using System.ServiceModel;

namespace Drarotro.AutoUpdate.Engine.WebService
{
    using System;

    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(ConfigurationName = "WebService.IAutoUpdate")]
    public interface IAutoUpdate
    {

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/Request", ReplyAction = "http://tempuri.org/IAutoUpdate/RequestResponse")]
        [FaultContractAttribute(typeof(ServiceHandledFault), Action="http://tempuri.org/IAutoUpdate/RequestServiceHandledFaultFault", Name="ServiceHandledFault", Namespace="http://schemas.datacontract.org/2004/07/Drarotro.Hesiod.Backend")]
        [XmlSerializerFormatAttribute()]
        RequestResponse Request(RequestRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/IsClientUpdated", ReplyAction = "http://tempuri.org/IAutoUpdate/IsClientUpdatedResponse")]
        [XmlSerializerFormatAttribute()]
        IsClientUpdatedResponse IsClientUpdated(IsClientUpdatedRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/GetAvailableApplications", ReplyAction = "http://tempuri.org/IAutoUpdate/GetAvailableApplicationsResponse")]
        [XmlSerializerFormatAttribute()]
        GetAvailableApplicationsResponse GetAvailableApplications(GetAvailableApplicationsRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/GetApplicationUpdates", ReplyAction = "http://tempuri.org/IAutoUpdate/GetApplicationUpdatesResponse")]
        [XmlSerializerFormatAttribute()]
        GetApplicationUpdatesResponse GetApplicationUpdates(GetApplicationUpdatesRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/DownloadStarted", ReplyAction = "http://tempuri.org/IAutoUpdate/DownloadStartedResponse")]
        [XmlSerializerFormatAttribute()]
        DownloadStartedResponse DownloadStarted(DownloadStartedRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/DownloadFinished", ReplyAction = "http://tempuri.org/IAutoUpdate/DownloadFinishedResponse")]
        [XmlSerializerFormatAttribute()]
        DownloadFinishedResponse DownloadFinished(DownloadFinishedRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/DownloadError", ReplyAction = "http://tempuri.org/IAutoUpdate/DownloadErrorResponse")]
        [XmlSerializerFormatAttribute()]
        DownloadErrorResponse DownloadError(DownloadErrorRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/InstallationStarted", ReplyAction = "http://tempuri.org/IAutoUpdate/InstallationStartedResponse")]
        [XmlSerializerFormatAttribute()]
        InstallationStartedResponse InstallationStarted(InstallationStartedRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/InstallationFinished", ReplyAction = "http://tempuri.org/IAutoUpdate/InstallationFinishedResponse")]
        [XmlSerializerFormatAttribute()]
        InstallationFinishedResponse InstallationFinished(InstallationFinishedRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/InstallationError", ReplyAction = "http://tempuri.org/IAutoUpdate/InstallationErrorResponse")]
        [XmlSerializerFormatAttribute()]
        InstallationErrorResponse InstallationError(InstallationErrorRequest request);

        [OperationContractAttribute(Action = "http://tempuri.org/IAutoUpdate/ReleaseStatus", ReplyAction = "http://tempuri.org/IAutoUpdate/ReleaseStatusResponse")]
        [XmlSerializerFormatAttribute()]
        ReleaseStatusResponse ReleaseStatus(ReleaseStatusRequest request);
    }
}

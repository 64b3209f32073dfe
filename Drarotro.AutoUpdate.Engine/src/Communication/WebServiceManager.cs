/*
 * Sends the auto-update engine's requests to a remote WCF service and turns its XML replies into
 * data objects. Nearly every public method follows the same path. ValidateCommunicationState opens
 * or repairs the shared webService client. A serialized request is wrapped by RequestHandler with
 * a request type, the culture string and CONTRACTVERSION, and the XML goes out through
 * webService.Request. The reply is deserialized with XmlLoader, and CloseCommunication shuts the
 * client. clientVersion is also shared, and IsClientUpdated overwrites it for later calls. Query
 * methods let failures propagate, ReleaseCheck logs and rethrows, and Notify methods log and
 * swallow them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Drarotro.AutoUpdate.Core;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.AutoUpdate.Engine.Entities;
using Drarotro.Hesiod.DataModel;
using Drarotro.Hesiod.DataModel.Communication.Base;
using Drarotro.Hesiod.DataModel.Xml;
using XmlWriteMode = System.Data.XmlWriteMode;
using Drarotro.Hesiod.Core.Globalization;
using Drarotro.Hesiod.Core.Log;
using FeatureUsageConfiguration = Drarotro.Hesiod.DataModel.Communication.Specific.FeatureUsageConfiguration;
using UpdateList = Drarotro.Hesiod.DataModel.Communication.Specific.UpdateList;

namespace Drarotro.AutoUpdate.Engine.Communication
{
    public class WebServiceManager
    {
        #region Global variables

        /// <summary>
        /// Contract version string passed to every RequestHandler built here, so all requests from
        /// this class advertise the same contract.
        /// </summary>
        private static string CONTRACTVERSION = "3.0.0";

        private string webServiceUrl;
        private string clientVersion;
        private string culture;
        private ProxyConfiguration proxyConfiguration;
        private bool onlyMyProblems;

        /// <summary>
        /// Shared client used by every method except GetAvailableApplications. It stays null until
        /// the first ValidateCommunicationState call, and that method replaces it with a new
        /// instance whenever it finds it Closed or Faulted.
        /// </summary>
        private WebService.AutoUpdateClient webService;
        #endregion
        #region constructors

        public WebServiceManager(string webServiceUrl, string clientVersion, bool onlyMyProblems, ProxyConfiguration proxyConfig)
        {
            this.webServiceUrl = webServiceUrl;
            this.clientVersion = clientVersion;
            this.onlyMyProblems = onlyMyProblems;
            proxyConfiguration = proxyConfig;
            // Computed once here and sent with each request, so a culture change after
            // construction does not reach the service. Invariant formatting keeps the value's text
            // independent of local number settings.
            culture = GlobalizationHelper.GetCurrentCultureLcid(false).ToString(CultureInfo.InvariantCulture);
        }

        #endregion
        #region Communication methods

        public UpdateList IsClientUpdated(List<string> licenseIds, List<string> groups, string clientVersion, AdoptionLevel adoptionLevel)
        {
            // Stores the passed version, so CheckForApplicationUpdates, ReleaseCheck and the
            // Notify methods send it from now on instead of the version given to the constructor.
            this.clientVersion = clientVersion;

            ValidateCommunicationState();

            IsClientUpdatedRequestv10 request = new IsClientUpdatedRequestv10(clientVersion, licenseIds, groups, adoptionLevel);
            RequestHandler rh = new RequestHandler(RequestType.IsClientUpdated, culture, request.Serialize(), CONTRACTVERSION);

            // There is no try block, so if Request or deserialization throws, the exception
            // reaches the caller and CloseCommunication is skipped. The next
            // ValidateCommunicationState then reuses or rebuilds the client depending on its
            // state.
            UpdateList ret = XmlLoader<UpdateList>.DeserializeXml(webService.Request(rh.MakeXmlRequest()));

            // Closing after each call means the next call finds the client Closed, and
            // ValidateCommunicationState builds a fresh one.
            CloseCommunication();

            return ret;
        }

        public Hesiod.DataModel.Communication.Specific.FamiliesList GetAvailableApplications(List<string> licenseIds, AutoUpdateConfiguration autoUpdateConfig)
        {
            // Uses its own local client built from the passed configuration rather than the shared
            // field, so the shared connection state is untouched; this client is closed before returning.
            WebService.AutoUpdateClient webService = new WebService.AutoUpdateClient(AutoUpdateServiceUtils.MakeWSBinding(
                                                            "WSHttpBinding_IAutoUpdate", 
                                                            autoUpdateConfig.ProxyConfig, 
                                                            autoUpdateConfig.WebServiceURL), 
                                                         new EndpointAddress(autoUpdateConfig.WebServiceURL));
            webService.Open();

            // Version, modules and groups come from the passed configuration, not from the stored
            // clientVersion or any other field.
            GetAvailableFamiliesRequestv10 request = new GetAvailableFamiliesRequestv10(autoUpdateConfig.Version,
                licenseIds, autoUpdateConfig.Modules, autoUpdateConfig.Groups);

            RequestHandler rh = new RequestHandler(RequestType.GetAvailableApplications, culture, request.Serialize(), CONTRACTVERSION);

            string response = rh.MakeXmlRequest();
            Hesiod.DataModel.Communication.Specific.FamiliesList f = XmlLoader<Hesiod.DataModel.Communication.Specific.FamiliesList>.DeserializeXml(webService.Request(response));
            webService.Close();

            return f;
        }

        public UpdateList CheckForApplicationUpdates(List<string> licenseIds, List<string> groups, Hesiod.DataModel.Communication.Specific.AppList applicationListToUpdate, AdoptionLevel adoptionLevel)
        {
            ValidateCommunicationState();

            StringWriter s = new StringWriter();
            // Writes the application list as XML without an inline schema into a string, which the
            // request then carries as a text field.
            applicationListToUpdate.WriteXml(s, XmlWriteMode.IgnoreSchema);

            // onlyMyProblems is the flag fixed at construction. clientVersion is whatever
            // IsClientUpdated last stored, or else the constructor value.
            GetApplicationUpdatesRequestv10 request = new GetApplicationUpdatesRequestv10(clientVersion, licenseIds, onlyMyProblems, s.ToString(), groups, adoptionLevel);
            RequestHandler rh = new RequestHandler(RequestType.CheckForUpdates, culture, request.Serialize(), CONTRACTVERSION);

            UpdateList ret = XmlLoader<UpdateList>.DeserializeXml(webService.Request(rh.MakeXmlRequest()));

            CloseCommunication();

            return ret;
        }

        public FeatureUsageConfiguration GetFeatureUsageCollectorSettings(string licenseID)
        {
            ValidateCommunicationState();

            // The single license ID is wrapped in a one-element list because the request type
            // takes a list of IDs.
            Hesiod.DataModel.FeatureUsageConfigurationRequest arguments = new Hesiod.DataModel.FeatureUsageConfigurationRequest(new List<string> { licenseID });

            string message = new RequestHandler(RequestType.CollectorSettings, culture, arguments.Serialize(), CONTRACTVERSION).MakeXmlRequest();
            FeatureUsageConfiguration ret = XmlLoader<FeatureUsageConfiguration>.DeserializeXml(webService.Request(message));

            CloseCommunication();

            return ret;
        }

        public UpdateList ReleaseCheck(List<string> licenseIDs, string releaseID)
        {
            try
            {
                ValidateCommunicationState();

                GetReleaseStatusRequest request = new GetReleaseStatusRequest(clientVersion, licenseIDs, releaseID);
                RequestHandler rh = new RequestHandler(RequestType.ReleaseStatus, culture, request.Serialize(), CONTRACTVERSION);

                UpdateList ret = XmlLoader<UpdateList>.DeserializeXml(webService.Request(rh.MakeXmlRequest()));

                CloseCommunication();

                return ret;
            }
            catch (Exception exc)
            {
                // Logs a warning and then rethrows with a bare throw, so the caller still sees the
                // original exception and its stack trace.
                LogHandler.HandledError("Ixriren Deployment Center v3.0", "Engine Manager",
                                        exc, TraceEventType.Warning);
                throw;
            }
        }

        /// <summary>
        /// Returns the service's reply as a download ID for NotifyDownloadFinished or
        /// NotifyDownloadError. On any failure it logs and returns Guid.Empty as a string instead
        /// of throwing.
        /// </summary>
        public string NotifyDownloadStarted(List<string> licenseIDs, string releaseID, string serverID)
        {
            try
            {
                ValidateCommunicationState();

                DownloadStartedRequest request = new DownloadStartedRequest(clientVersion, licenseIDs, serverID, releaseID);

                RequestHandler rh = new RequestHandler(RequestType.DownloadStarted, culture, request.Serialize(), CONTRACTVERSION);

                string ret = webService.Request(rh.MakeXmlRequest());

                CloseCommunication();

                return ret;
            }
            catch (Exception ex)
            {
                LogHandler.HandledError("Ixriren Deployment Center v3.0", "Engine Manager",
                                        ex, TraceEventType.Warning);
                // This is the sentinel that the Finished and Error methods check for, so a failed
                // start turns the later download notifications into no-ops.
                return Guid.Empty.ToString();
            }
        }

        public void NotifyDownloadFinished(List<string> licenseIDs, string downloadID)
        {
            try
            {
                // Skips the call for the sentinel from a failed NotifyDownloadStarted, comparing
                // without regard to case. A null downloadID throws here, and the catch below logs
                // it.
                if (downloadID.Equals(Guid.Empty.ToString(), StringComparison.OrdinalIgnoreCase)) return;
                ValidateCommunicationState();

                DownloadFinishedRequest request = new DownloadFinishedRequest(clientVersion, licenseIDs, downloadID);

                RequestHandler rh = new RequestHandler(RequestType.DownloadFinished, culture, request.Serialize(), CONTRACTVERSION);
                webService.Request(rh.MakeXmlRequest());

                CloseCommunication();
            }
            catch (Exception exc)
            {
                // Failures are only logged, so reporting a finished download never interrupts the
                // caller.
                LogHandler.HandledError("Ixriren Deployment Center v3.0", "Engine Manager",
                                        exc, TraceEventType.Warning);
            }
        }

        public void NotifyDownloadError(List<string> licenseIDs, string productID, string releaseID, string downloadID, Exception ex)
        {
            try
            {
                if (downloadID.Equals(Guid.Empty.ToString(), StringComparison.OrdinalIgnoreCase)) return;

                ValidateCommunicationState();

                ErrorList errors = new ErrorList();
                // Records one error row from the exception's type name, source and message, with
                // ex.ToString() as detail, which includes the stack trace and any inner
                // exceptions. A null ex throws here and is logged by the catch.
                errors.Error.AddErrorRow(ex.GetType().Name, ex.Source, ex.Message, ex.ToString());

                DownloadErrorRequest request = new DownloadErrorRequest(clientVersion, licenseIDs, downloadID, errors);

                RequestHandler rh = new RequestHandler(RequestType.DownloadError, culture, request.Serialize(), CONTRACTVERSION);
                webService.Request(rh.MakeXmlRequest());

                CloseCommunication();
            }
            catch (Exception exc)
            {
                LogHandler.HandledError("Ixriren Deployment Center v3.0", "Engine Manager", exc, TraceEventType.Warning);
            }
        }

        /// <summary>
        /// Same contract as NotifyDownloadStarted: the reply is an installation ID, or Guid.Empty
        /// as a string after a logged failure.
        /// </summary>
        public string NotifyInstallationStarted(List<string> licenseIDs, string releaseID)
        {
            try
            {
                ValidateCommunicationState();

                InstallationStartedRequest request = new InstallationStartedRequest(clientVersion, licenseIDs, releaseID);

                RequestHandler rh = new RequestHandler(RequestType.InstallStarted, culture, request.Serialize(), CONTRACTVERSION);

                string ret = webService.Request(rh.MakeXmlRequest());

                CloseCommunication();
                return ret;
            }
            catch (Exception exc)
            {
                LogHandler.HandledError("Ixriren Deployment Center v3.0", "Engine Manager",
                                        exc, TraceEventType.Warning);
                return Guid.Empty.ToString();
            }
        }

        public void NotifyInstallationFinished(List<string> licenseIDs, string installationID)
        {
            try
            {
                // Returns without contacting the service when given the sentinel from a failed
                // NotifyInstallationStarted.
                if (installationID.Equals(Guid.Empty.ToString(), StringComparison.OrdinalIgnoreCase)) return;
                ValidateCommunicationState();

                InstallationFinishedRequest request = new InstallationFinishedRequest(clientVersion, licenseIDs,
                                                                                      installationID);

                RequestHandler rh = new RequestHandler(RequestType.InstallFinished, culture, request.Serialize(), CONTRACTVERSION);
                webService.Request(rh.MakeXmlRequest());

                CloseCommunication();
            }
            catch (Exception ex)
            {
                LogHandler.HandledError("Ixriren Deployment Center v3.0", "Engine Manager",
                                        ex, TraceEventType.Warning);
            }
        }

        public void NotifyCollectionFinished(List<string> licenseIDs, string collectionID)
        {
            try
            {
                // Unlike the other Finished methods, there is no sentinel check, so the request is
                // sent whatever collectionID holds.
                ValidateCommunicationState();

                CollectorFinishedRequest request = new CollectorFinishedRequest(clientVersion, licenseIDs, collectionID);

                RequestHandler rh = new RequestHandler(RequestType.CollectorFinished, culture, request.Serialize(), CONTRACTVERSION);
                webService.Request(rh.MakeXmlRequest());

                CloseCommunication();
            }
            catch (Exception exc)
            {
                LogHandler.HandledError("Ixriren Deployment Center v3.0", "Engine Manager",
                                        exc, TraceEventType.Warning);
            }
        }

        public void NotifyInstallationError(List<string> licenseIDs, string installationID, Exception ex)
        {
            try
            {
                if (installationID.Equals(Guid.Empty.ToString(), StringComparison.OrdinalIgnoreCase)) return;
                ValidateCommunicationState();

                ErrorList errors = new ErrorList();
                // Unlike NotifyDownloadError, the detail column gets only ex.StackTrace, so inner
                // exceptions are left out. StackTrace is null for an exception that was never
                // thrown.
                errors.Error.AddErrorRow(ex.GetType().Name, ex.Source, ex.Message, ex.StackTrace);

                InstallationErrorRequest request = new InstallationErrorRequest(clientVersion, licenseIDs, installationID, errors);

                RequestHandler rh = new RequestHandler(RequestType.InstallError, culture, request.Serialize(), CONTRACTVERSION);
                webService.Request(rh.MakeXmlRequest());

                CloseCommunication();
            }
            catch (Exception exc)
            {
                LogHandler.HandledError("Ixriren Deployment Center v3.0", "Engine Manager",
                                        exc, TraceEventType.Warning);
            }
        }

        #endregion

        #region Non interface methods

        /// <summary>
        /// Initiate communication with the web service.
        /// </summary>
        private void OpenConnection(string webServiceUrl)
        {
            // Logs the target URL, then builds a client whose binding comes from MakeWSBinding
            // with the stored proxy settings, and opens it. The new instance replaces whatever
            // webService held before.
            try
            {
                // Initiate communication
                string m = string.Format(CultureInfo.CurrentUICulture, Properties.Resources.RES_LOG_ConnectingToWebService, webServiceUrl);
                LogHandler.Trace("Ixriren Deployment Center v3.0", "WebServiceManager", m);

                webService = new WebService.AutoUpdateClient(AutoUpdateServiceUtils.MakeWSBinding("WSHttpBinding_IAutoUpdate", proxyConfiguration, webServiceUrl),
                                                             new EndpointAddress(webServiceUrl));
                webService.Open();
                webService.ChannelFactory.CreateChannel();
            }
            catch (Exception exc)
            {
                LogHandler.HandledError(exc);
                // Any failure is logged and rethrown as WebServiceException with the original kept
                // as the inner exception, so callers see one exception type for connection
                // problems.
                throw new WebServiceException(Properties.Resources.RES_EXCEPTION_Failed_To_Open_WebService_Connection, exc);
            }
        }

        /// <summary>
        /// Terminate the established web service communication.
        /// </summary>
        private void CloseConnection()
        {
            try
            {
                webService.Close();
            }
            catch (Exception)
            {
                // Close can throw, for example on a faulted channel, so Abort is the fallback that
                // tears the client down without a graceful close.
                AbortConnection();
            }
        }

        private void AbortConnection()
        {
            try
            {
                webService.Abort();
            }
            catch (Exception e)
            {
                // If even Abort fails, the failure surfaces as WebServiceException rather than as
                // the raw error.
                throw new WebServiceException(Properties.Resources.RES_EXCEPTION_Failed_To_Close_WebService_Connection, e);
            }
        }

        /// <summary>
        /// Tests the status of the communication with a web service to make sure we can call Open on it.
        /// This method should be called before every operation we perform with the web service.
        /// </summary>
        private void ValidateCommunicationState()
        {
            // On first use there is no client yet, so one is created and opened, and no state
            // check is needed.
            if (webService == null)
            {
                OpenConnection(webServiceUrl);
                return;
            }

            // Opened and Created have no case here, so a client in either state is used as it is.
            switch (webService.State)
            {
                case CommunicationState.Opening:
                case CommunicationState.Closing:
                    // Waits a fixed 2 seconds and returns without checking the state again, so the
                    // caller proceeds whether or not the transition has finished.
                    Thread.Sleep(2000);
                    break;
                case CommunicationState.Closed:
                    // Closed and no errors so reuse it
                    OpenConnection(webServiceUrl);
                    break;
                case CommunicationState.Faulted:
                    // webService is faulted so abort connection and reopen it
                    AbortConnection();
                    OpenConnection(webServiceUrl);
                    break;
            }
        }

        private void CloseCommunication()
        {
            if (webService == null) return;

            // Every CommunicationState value has its own case here, and Opening is left alone.
            switch (webService.State)
            {
                case CommunicationState.Opening:
                    break;
                case CommunicationState.Opened:
                    // An open client is closed gracefully, and CloseConnection falls back to Abort
                    // if Close throws.
                    CloseConnection();
                    break;
                case CommunicationState.Closing:
                    // Waits 2 seconds and checks again by recursion, repeating for as long as the
                    // client stays in Closing.
                    Thread.Sleep(2000);
                    CloseCommunication();
                    break;
                case CommunicationState.Closed:
                    // A client that is already Closed is aborted rather than closed a second time.
                    AbortConnection();
                    break;
                case CommunicationState.Created:
                    CloseConnection();
                    break;
                case CommunicationState.Faulted:
                    // A faulted client goes straight to Abort, because Close on a faulted WCF
                    // channel throws.
                    AbortConnection();
                    break;
                default:
                    break;
            }
        }


        #endregion
    }
}

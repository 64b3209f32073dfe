// STAND-IN for the Deployment Center web service: the IAutoUpdate contract's Request operation
// that Drarotro.AutoUpdate.Engine's WebServiceManager calls. Each RequestType is answered from the catalogue data file
// (Sample/Catalogue.xml shows the form): its Families and Applications elements become the
// FamiliesList, its Updates elements (one per release) the UpdateList, with the release's
// package and notes served by PackageServer. Download and installation notifications are
// recorded (Notifications, and one console line each) and the release status answers from them.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using Drarotro.AutoUpdate.Engine.WebService;
using Drarotro.Hesiod.Core.Cryptography;
using Drarotro.Hesiod.DataModel;
using DataModel = Drarotro.Hesiod.DataModel;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Drarotro.Hesiod.DataModel.Xml;
using System.Xml.Serialization;

namespace Drarotro.Stubs.DeploymentCenter
{
    /// <summary>
    /// One notification the engine sent: its RequestType, the release, the download or
    /// installation id and, for errors, the error text.
    /// </summary>
    public class Notification
    {
        public string Type;
        public string ReleaseID;
        public string Id;
        public string Detail;

        public override string ToString()
        {
            return string.Format("{0} release={1} id={2} {3}", Type, ReleaseID, Id, Detail);
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class DeploymentCenterService : IAutoUpdate
    {
        private readonly string mCatalogueFile;
        private readonly string mPackagesFolder;
        private readonly string mPackagesUrl;

        public DeploymentCenterService(string catalogueFile, string packagesFolder, string packagesUrl)
        {
            mCatalogueFile = catalogueFile;
            mPackagesFolder = packagesFolder;
            mPackagesUrl = packagesUrl.TrimEnd('/') + "/";
            Notifications = new List<Notification>();
        }

        public List<Notification> Notifications { get; private set; }

        public RequestResponse Request(RequestRequest request)
        {
            RequestHandler message = XmlLoader<RequestHandler>.DeserializeXml(request.request);
            Console.WriteLine("Request " + message.RequestType);

            switch (message.RequestType)
            {
                case RequestType.GetAvailableApplications:
                    return Answer(Families());
                case RequestType.IsClientUpdated:
                    // The client is the service's own product (AWS300 LE AUP): its newer releases.
                    IsClientUpdatedRequestv10 client = XmlLoader<IsClientUpdatedRequestv10>.DeserializeXml(message.Request);
                    return Answer(Releases(new[] { new[] { "AWS300", "LE", "AUP", client.ClientVersion } }));
                case RequestType.CheckForUpdates:
                    GetApplicationUpdatesRequestv10 updates = XmlLoader<GetApplicationUpdatesRequestv10>.DeserializeXml(message.Request);
                    return Answer(Releases(InstalledApplications(updates.Applications)));
                case RequestType.ReleaseStatus:
                    return Answer(ReleaseStatus(XmlLoader<GetReleaseStatusRequest>.DeserializeXml(message.Request).ReleaseID));
                case RequestType.DownloadStarted:
                    DataModel.DownloadStartedRequest download = XmlLoader<DataModel.DownloadStartedRequest>.DeserializeXml(message.Request);
                    return Reply(Record("DownloadStarted", download.ReleaseID, Guid.NewGuid().ToString(), "server " + download.ServerID));
                case RequestType.InstallStarted:
                    return Reply(Record("InstallStarted", XmlLoader<DataModel.InstallationStartedRequest>.DeserializeXml(message.Request).ReleaseID, Guid.NewGuid().ToString(), null));
                case RequestType.DownloadFinished:
                    return Reply(Finished("DownloadFinished", XmlLoader<DataModel.DownloadFinishedRequest>.DeserializeXml(message.Request).DownloadID, null));
                case RequestType.DownloadError:
                    DataModel.DownloadErrorRequest downloadError = XmlLoader<DataModel.DownloadErrorRequest>.DeserializeXml(message.Request);
                    return Reply(Finished("DownloadError", downloadError.DownloadID, downloadError.Errors));
                case RequestType.InstallFinished:
                    return Reply(Finished("InstallFinished", XmlLoader<DataModel.InstallationFinishedRequest>.DeserializeXml(message.Request).InstallationID, null));
                case RequestType.InstallError:
                    DataModel.InstallationErrorRequest installError = XmlLoader<DataModel.InstallationErrorRequest>.DeserializeXml(message.Request);
                    return Reply(Finished("InstallError", installError.InstallationID, installError.Errors));
                default:
                    throw new FaultException(new FaultReason("The Deployment Center stand-in does not answer " + message.RequestType), new FaultCode("NOT_SUPPORTED"));
            }
        }

        // The contract's other operations: the engine sends everything through Request.
        public IsClientUpdatedResponse IsClientUpdated(IsClientUpdatedRequest request) { throw new NotSupportedException(); }
        public GetAvailableApplicationsResponse GetAvailableApplications(GetAvailableApplicationsRequest request) { throw new NotSupportedException(); }
        public GetApplicationUpdatesResponse GetApplicationUpdates(GetApplicationUpdatesRequest request) { throw new NotSupportedException(); }
        public Drarotro.AutoUpdate.Engine.WebService.DownloadStartedResponse DownloadStarted(Drarotro.AutoUpdate.Engine.WebService.DownloadStartedRequest request) { throw new NotSupportedException(); }
        public DownloadFinishedResponse DownloadFinished(Drarotro.AutoUpdate.Engine.WebService.DownloadFinishedRequest request) { throw new NotSupportedException(); }
        public DownloadErrorResponse DownloadError(Drarotro.AutoUpdate.Engine.WebService.DownloadErrorRequest request) { throw new NotSupportedException(); }
        public InstallationStartedResponse InstallationStarted(Drarotro.AutoUpdate.Engine.WebService.InstallationStartedRequest request) { throw new NotSupportedException(); }
        public InstallationFinishedResponse InstallationFinished(Drarotro.AutoUpdate.Engine.WebService.InstallationFinishedRequest request) { throw new NotSupportedException(); }
        public InstallationErrorResponse InstallationError(Drarotro.AutoUpdate.Engine.WebService.InstallationErrorRequest request) { throw new NotSupportedException(); }
        public ReleaseStatusResponse ReleaseStatus(ReleaseStatusRequest request) { throw new NotSupportedException(); }

        private XElement Catalogue()
        {
            return XElement.Load(mCatalogueFile);
        }

        private FamiliesList Families()
        {
            FamiliesList families = new FamiliesList();
            XElement catalogue = Catalogue();
            foreach (XElement family in catalogue.Elements("Families"))
                Add(families.Families, Values(family));
            foreach (XElement application in catalogue.Elements("Applications"))
                Add(families.Applications, Values(application));
            return families;
        }

        /// <summary>
        /// The releases newer than the installed version of each (family, line, application, version).
        /// </summary>
        private UpdateList Releases(IEnumerable<string[]> installed)
        {
            UpdateList list = new UpdateList();
            foreach (XElement release in Catalogue().Elements("Updates"))
            {
                foreach (string[] app in installed)
                {
                    if (Same(release, "Family", app[0]) && Same(release, "Line", app[1]) && Same(release, "Application", app[2])
                        && ParseVersion((string)release.Attribute("Major") + "." + (string)release.Attribute("Minor") + "." + (string)release.Attribute("Revision")) > ParseVersion(app[3]))
                    {
                        Add(list, release);
                        break;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// The release as the catalogue has it; Cancelled when the catalogue cancels it or when an
        /// installation of it was reported failed and none finished since.
        /// </summary>
        private UpdateList ReleaseStatus(string releaseID)
        {
            UpdateList list = new UpdateList();
            foreach (XElement release in Catalogue().Elements("Updates").Where(r => Same(r, "ReleaseID", releaseID)))
            {
                DataRow row = Add(list, release);
                Notification last;
                lock (Notifications)
                    last = Notifications.LastOrDefault(n => n.ReleaseID == releaseID && n.Type.StartsWith("Install"));
                if (last != null && last.Type == "InstallError")
                {
                    row["Cancelled"] = true;
                    row["CancelledReason"] = last.Detail;
                }
            }
            return list;
        }

        private DataRow Add(UpdateList list, XElement release)
        {
            Dictionary<string, object> values = Values(release);
            string package = Path.Combine(mPackagesFolder, (string)release.Attribute("Package") ?? string.Empty);
            if (string.IsNullOrEmpty((string)release.Attribute("FileCheckSum")) && File.Exists(package))
                values["FileCheckSum"] = new Md5FileChecksumGenerator().Generate(package);
            if (release.Attribute("FileSize") == null && File.Exists(package))
                values["FileSize"] = new FileInfo(package).Length;
            if (release.Attribute("Cancelled") == null)
                values["Cancelled"] = false;
            DataRow row = Add(list.Updates, values);

            Add(list.UpdateServers, new Dictionary<string, object>
            {
                { "ProductID", row["ProductID"] },
                { "ReleaseID", row["ReleaseID"] },
                { "ServerID", "1" },
                { "PackageURL", Url((string)release.Attribute("Package")) },
                { "PackageNotes", Url((string)release.Attribute("Notes")) },
                { "Order", 0 }
            });
            return row;
        }

        private static Dictionary<string, object> Values(XElement element)
        {
            return element.Attributes().ToDictionary(a => a.Name.LocalName, a => (object)a.Value);
        }

        private string Url(string file)
        {
            if (string.IsNullOrEmpty(file) || file.Contains("://"))
                return file;
            return mPackagesUrl + file;
        }

        /// <summary>
        /// Adds a row with each value in the column of its name (values without a column are left out).
        /// </summary>
        private static DataRow Add(DataTable table, Dictionary<string, object> values)
        {
            DataRow row = table.NewRow();
            foreach (KeyValuePair<string, object> value in values)
                if (table.Columns.Contains(value.Key))
                    row[value.Key] = value.Value;
            table.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// (family, line, application, installed version) of each row of the AppList XML.
        /// </summary>
        private static IEnumerable<string[]> InstalledApplications(string appList)
        {
            AppList apps = new AppList();
            apps.ReadXml(new StringReader(appList), XmlReadMode.IgnoreSchema);
            foreach (DataRow app in apps.Applications.Rows)
                yield return new[] { app["Family"].ToString(), app["Line"].ToString(), app["Application"].ToString(),
                    app["Major"] + "." + app["Minor"] + "." + app["Revision"] };
        }

        private string Finished(string type, string id, ErrorList errors)
        {
            Notification started;
            lock (Notifications)
                started = Notifications.FirstOrDefault(n => n.Id == id);
            string detail = errors == null ? null : string.Join("; ", errors.Error.Rows.Cast<DataRow>().Select(e => e["Message"].ToString()));
            return Record(type, started == null ? null : started.ReleaseID, id, detail);
        }

        private string Record(string type, string releaseID, string id, string detail)
        {
            Notification notification = new Notification { Type = type, ReleaseID = releaseID, Id = id, Detail = detail };
            lock (Notifications)
                Notifications.Add(notification);
            Console.WriteLine(notification);
            return id;
        }

        private static RequestResponse Reply(string text)
        {
            return new RequestResponse { RequestResult = text };
        }

        private static RequestResponse Answer(object dataSet)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(dataSet.GetType()).Serialize(writer, dataSet);
            return Reply(writer.ToString());
        }

        private static bool Same(XElement element, string name, string value)
        {
            return string.Equals((string)element.Attribute(name), value, StringComparison.OrdinalIgnoreCase);
        }

        private static Version ParseVersion(string text)
        {
            Version version;
            return Version.TryParse(text, out version) ? version : new Version(0, 0);
        }
    }
}

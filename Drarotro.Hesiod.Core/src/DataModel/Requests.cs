/*
 * Defines the request bodies, one class per operation, each adding its own fields to the client
 * version and licence list of RequestBase. Serialize writes the object through XmlSerializer using
 * its runtime type, so the subclass's properties are included and the root element takes the
 * subclass's name. The RequestHandler envelope carries a request as a string and is itself written
 * by the same ToXml. Every class keeps a public parameterless constructor and settable properties,
 * which XmlSerializer needs to read the XML back through XmlLoader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Drarotro.Hesiod.DataModel.Communication.Base;

namespace Drarotro.Hesiod.DataModel
{
    /// <summary>
    /// What every request to the Deployment Center carries: the client's version and licences.
    /// </summary>
    public abstract class RequestBase
    {
        /// <summary>
        /// Protected, so only subclasses construct it; the parameterless constructors of the
        /// subclasses, which XmlSerializer calls, chain to this one.
        /// </summary>
        protected RequestBase() { }

        protected RequestBase(string clientVersion, List<string> licenseIDs)
        {
            ClientVersion = clientVersion;
            LicenseIDs = licenseIDs;
        }

        public string ClientVersion { get; set; }
        public List<string> LicenseIDs { get; set; }

        public string Serialize()
        {
            return ToXml(this);
        }

        /// <summary>
        /// A new serializer is built on every call for the object's runtime type. Writing to a
        /// StringWriter makes the XML declaration say utf-16, and a null argument throws at
        /// GetType.
        /// </summary>
        internal static string ToXml(object o)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(o.GetType()).Serialize(writer, o);
            return writer.ToString();
        }
    }

    public class IsClientUpdatedRequestv10 : RequestBase
    {
        public IsClientUpdatedRequestv10() { }

        public IsClientUpdatedRequestv10(string clientVersion, List<string> licenseIDs, List<string> groups, AdoptionLevel adoptionLevel)
            : base(clientVersion, licenseIDs)
        {
            // A null groups list is left out of the XML, while an empty list is written as an
            // empty element.
            Groups = groups;
            // The adoption level is written as its enum name, for example NotSend.
            AdoptionLevel = adoptionLevel;
        }

        public List<string> Groups { get; set; }
        public AdoptionLevel AdoptionLevel { get; set; }
    }

    public class GetAvailableFamiliesRequestv10 : RequestBase
    {
        public GetAvailableFamiliesRequestv10() { }

        public GetAvailableFamiliesRequestv10(string clientVersion, List<string> licenseIDs, List<string> modules, List<string> groups)
            : base(clientVersion, licenseIDs)
        {
            Modules = modules;
            Groups = groups;
        }

        public List<string> Modules { get; set; }
        public List<string> Groups { get; set; }
    }

    public class GetApplicationUpdatesRequestv10 : RequestBase
    {
        public GetApplicationUpdatesRequestv10() { }

        public GetApplicationUpdatesRequestv10(string clientVersion, List<string> licenseIDs, bool onlyMyProblems, string applications, List<string> groups, AdoptionLevel adoptionLevel)
            : base(clientVersion, licenseIDs)
        {
            OnlyMyProblems = onlyMyProblems;
            // applications is the AppList already turned into XML, so it travels as escaped text
            // inside this element ("<" as "&lt;"), not as nested elements.
            Applications = applications;
            Groups = groups;
            AdoptionLevel = adoptionLevel;
        }

        public bool OnlyMyProblems { get; set; }
        /// <summary>The AppList written as XML without schema.</summary>
        public string Applications { get; set; }
        public List<string> Groups { get; set; }
        public AdoptionLevel AdoptionLevel { get; set; }
    }

    public class FeatureUsageConfigurationRequest : RequestBase
    {
        public FeatureUsageConfigurationRequest() { }

        /// <summary>
        /// No client version is passed, so ClientVersion stays null and XmlSerializer leaves its
        /// element out.
        /// </summary>
        public FeatureUsageConfigurationRequest(List<string> licenseIDs) : base(null, licenseIDs) { }
    }

    public class GetReleaseStatusRequest : RequestBase
    {
        public GetReleaseStatusRequest() { }

        public GetReleaseStatusRequest(string clientVersion, List<string> licenseIDs, string releaseID) : base(clientVersion, licenseIDs)
        {
            ReleaseID = releaseID;
        }

        public string ReleaseID { get; set; }
    }

    public class DownloadStartedRequest : RequestBase
    {
        public DownloadStartedRequest() { }

        public DownloadStartedRequest(string clientVersion, List<string> licenseIDs, string serverID, string releaseID) : base(clientVersion, licenseIDs)
        {
            ServerID = serverID;
            ReleaseID = releaseID;
        }

        public string ServerID { get; set; }
        public string ReleaseID { get; set; }
    }

    public class DownloadFinishedRequest : RequestBase
    {
        public DownloadFinishedRequest() { }

        public DownloadFinishedRequest(string clientVersion, List<string> licenseIDs, string downloadID) : base(clientVersion, licenseIDs)
        {
            DownloadID = downloadID;
        }

        public string DownloadID { get; set; }
    }

    public class DownloadErrorRequest : RequestBase
    {
        public DownloadErrorRequest() { }

        public DownloadErrorRequest(string clientVersion, List<string> licenseIDs, string downloadID, ErrorList errors) : base(clientVersion, licenseIDs)
        {
            DownloadID = downloadID;
            Errors = errors;
        }

        public string DownloadID { get; set; }
        /// <summary>
        /// The ErrorList is a DataSet, so it is written through DataSet's own XML serialization
        /// rather than property by property.
        /// </summary>
        public ErrorList Errors { get; set; }
    }

    public class InstallationStartedRequest : RequestBase
    {
        public InstallationStartedRequest() { }

        public InstallationStartedRequest(string clientVersion, List<string> licenseIDs, string releaseID) : base(clientVersion, licenseIDs)
        {
            ReleaseID = releaseID;
        }

        public string ReleaseID { get; set; }
    }

    public class InstallationFinishedRequest : RequestBase
    {
        public InstallationFinishedRequest() { }

        public InstallationFinishedRequest(string clientVersion, List<string> licenseIDs, string installationID) : base(clientVersion, licenseIDs)
        {
            InstallationID = installationID;
        }

        public string InstallationID { get; set; }
    }

    public class InstallationErrorRequest : RequestBase
    {
        public InstallationErrorRequest() { }

        public InstallationErrorRequest(string clientVersion, List<string> licenseIDs, string installationID, ErrorList errors) : base(clientVersion, licenseIDs)
        {
            InstallationID = installationID;
            Errors = errors;
        }

        public string InstallationID { get; set; }
        public ErrorList Errors { get; set; }
    }

    public class CollectorFinishedRequest : RequestBase
    {
        public CollectorFinishedRequest() { }

        public CollectorFinishedRequest(string clientVersion, List<string> licenseIDs, string collectionID) : base(clientVersion, licenseIDs)
        {
            CollectionID = collectionID;
        }

        public string CollectionID { get; set; }
    }
}

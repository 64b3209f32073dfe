/*
 * Models applications a server offers for installation: ServerAppsList is a serializable list of
 * ServerApp entries, each carrying its key, family, line, application, version, ordering and
 * install flags, plus three description dictionaries.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Drarotro.AutoUpdate.Core
{
    [System.Serializable]
    public class ServerAppsList : List<ServerApp>
    {
        private List<ServerApp> serverApps { get; set; }
        public ServerAppsList()
        {
            serverApps = new List<ServerApp>();
        }
    }

    [System.Serializable]
    public class ServerApp
    {
        public string Key { get; set; }
        public string Family { get; set; }
        public string Line { get; set; }
        public string App { get; set; }
        public string AppDescription { get; set; }
        public string KeyDisk { get; set; }
        public string Version { get; set; }
        public int InstallOrder { get; set; }
        public bool Install { get; set; }
        public int FamilyInstallOrder { get; set; }
        public bool Visible { get; set; }
        public bool Automatic { get; set; }
        public bool UniqueInstaller { get; set; }

        /// <summary>
        /// Content visibility tells the designer serializer to write the dictionary's entries
        /// instead of the property value itself.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Dictionary<string, string> FamilyDescriptions { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Dictionary<string, string> LineDescriptions { get; set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Dictionary<string, string> ApplicationDescriptions { get; set; }

        /// <summary>
        /// All three description dictionaries start empty, so callers can add entries to a new
        /// instance without null checks.
        /// </summary>
        public ServerApp()
        {
            this.FamilyDescriptions = new Dictionary<string, string>();
            this.LineDescriptions = new Dictionary<string, string>();
            this.ApplicationDescriptions = new Dictionary<string, string>();
        }
    }
}

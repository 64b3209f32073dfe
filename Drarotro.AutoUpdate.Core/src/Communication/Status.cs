/*
 * Holds a serializable snapshot of the update service's state, message, counters and download
 * progress, together with its last execution and last deploy times. Each date property parses text
 * with the pt-PT culture and drops fractions of a second. It then either formats the result with
 * the invariant culture or returns the DateTime itself. On any failure it falls back to an empty
 * string or DateTime.MinValue.
 */
using System;
using System.ComponentModel;

namespace Drarotro.AutoUpdate.Core.Communication
{
    [Serializable]
	public class Status
	{
		public AutoUpdateStatus State { get; set; }
		public string Message { get; set; }
		public int DownloadCount { get; set; }
		public int DeployCount { get; set; }
        public int DownloadProgress { get; set; }

        /// <summary>
        /// Raw text as assigned to LastDeploy; only the getter parses it.
        /// </summary>
        private string m_strLastDeploy = "";

        /// <summary>
        /// Data da última execução do serviço retida no Registry
        /// na forma de texto
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string LastExecution
        {
            get
            {
                try
                {
                    // Reads the LastExecution value of the service's key under HKEY_LOCAL_MACHINE;
                    // a missing key or value throws inside the try, so the property returns an
                    // empty string. The text is parsed as pt-PT, so the day comes before the
                    // month.
                    DateTime lastExecution = DateTime.Parse(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Hesiod.Core.Registry.RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdate").GetValue("LastExecution").ToString(),
                        System.Globalization.CultureInfo.CreateSpecificCulture("pt-PT"),
                        System.Globalization.DateTimeStyles.None);
                    // Rebuilding the date from its parts drops milliseconds and leaves Kind
                    // unspecified; the invariant format then gives month/day/year with a 24-hour
                    // time.
                    DateTime date = new DateTime(lastExecution.Year, lastExecution.Month, lastExecution.Day, lastExecution.Hour, lastExecution.Minute, lastExecution.Second);
                    return date.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Data da última execução do serviço retida no Registry
        /// na forma de um objecto DateTime
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public DateTime LastExecutionDate
        {
            get
            {
                try
                {
                    DateTime lastExecution = DateTime.Parse(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(Hesiod.Core.Registry.RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdate").GetValue("LastExecution").ToString(),
                        System.Globalization.CultureInfo.CreateSpecificCulture("pt-PT"),
                        System.Globalization.DateTimeStyles.None);
                    // Same parse and truncation as LastExecution, but returns the DateTime itself,
                    // with DateTime.MinValue meaning the value could not be read.
                    return new DateTime(lastExecution.Year, lastExecution.Month, lastExecution.Day, lastExecution.Hour, lastExecution.Minute, lastExecution.Second);
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }

        public string LastDeploy
        {
            get
            {
                try
                {
                    // Text that is empty or is not a pt-PT date makes the getter return an empty
                    // string, so the text read back can differ from the text stored.
                    DateTime lastExecution = DateTime.Parse(m_strLastDeploy,
                        System.Globalization.CultureInfo.CreateSpecificCulture("pt-PT"),
                        System.Globalization.DateTimeStyles.None);
                    DateTime date = new DateTime(lastExecution.Year, lastExecution.Month, lastExecution.Day, lastExecution.Hour, lastExecution.Minute, lastExecution.Second);
                    return date.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }

            set
            {
                m_strLastDeploy = value;
            }
        }

		public Status()
        { }

		/// <summary>
		/// DownloadProgress starts at zero with this overload.
		/// </summary>
		public Status(AutoUpdateStatus state, string message, int downloadCount, int deployCount, string lastDeploy)
        {
            DeployCount = deployCount;
            DownloadCount = downloadCount;
            // Goes through the property setter, which stores the text unparsed.
            LastDeploy = lastDeploy;
            Message = message;
            State = state;
            DownloadProgress = 0;
        }

        public Status(AutoUpdateStatus state, string message, int downloadCount, int deployCount, string lastDeploy, int downloadProgress)
        {
            DeployCount = deployCount;
            DownloadCount = downloadCount;
            LastDeploy = lastDeploy;
            Message = message;
            State = state;
            DownloadProgress = downloadProgress;
        }
	}
}

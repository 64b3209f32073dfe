/*
 * Exchanges update authorization data between processes through shared XML files on disk, and
 * signals changes to those files through file-system watchers. Requests to authorize and approved
 * updates are written as UpdateAuthorization datasets with their schema. GetUpdatesToAprove and
 * GetAprovedUpdates read them back, and GetAprovedUpdates deletes its file once read. When a
 * watched file is created or changed, a private handler raises a parameterless event, and
 * subscribers re-read the file themselves. A history file is read with constraints off, cleared of
 * repeated product and release pairs, and split into updates and announcements.
 */
using System;
using System.Data;
using System.IO;
using System.Collections.Generic;

namespace Drarotro.AutoUpdate.Core.Communication
{
    /// <summary>
    /// With the parameterless constructor every path and watcher stays null, so no events are
    /// raised and the File.Exists checks in the read methods find no file.
    /// </summary>
    public sealed class CommunicationManager
    {
        #region Private Fields
        private string updatesHistoryFile = null;
		private string updatesToAuthorizeFile = null;
		private string updatesAprovedFile = null;
        private string updatesOfflineAprovedFile = null;
        /// <summary>
        /// The offline watcher is created only by the four-path constructor and stays null
        /// otherwise, so NewOfflineUpdatesAproved can fire only in that case.
        /// </summary>
        private FileSystemWatcher aprovedWatcher;
		private FileSystemWatcher toAuthorizeWatcher;
        private FileSystemWatcher offlineInstallerWatcher;
        #endregion

        #region Public Properties
        /// <summary>
        /// Ficheiro de pedidos de autorização a escrever pelos clientes
        /// </summary>
        public string UpdatesToAuthorizeFile
        {
            get { return updatesToAuthorizeFile; }
        }

        /// <summary>
        /// Ficheiro de actualizações aprovadas a ler pelo serviço
        /// </summary>
        public string UpdatesAprovedFile
        {
            get { return updatesAprovedFile; }
        }

        /// <summary>
        /// Ficheiro de actualizações aprovadas a ler pelo serviço, offline
        /// </summary>
        public string UpdatesOfflineAprovedFile
        {
            get { return updatesOfflineAprovedFile; }
        }

        /// <summary>
        /// Ficheiro de histórico a ler pelos clientes
        /// </summary>
        public string UpdatesHistoryFile
        {
            get { return updatesHistoryFile; }
        }

        public string Status { get; set; }
        #endregion

        /// <summary>
        /// Construtor por omissão
        /// </summary>
		public CommunicationManager()
        { }

        /// <summary>
        /// Construtor
        /// </summary>
		public CommunicationManager(string toAuthorizationFile, string aprovedFile, string historyFile)
        {
			updatesToAuthorizeFile = toAuthorizationFile;
			updatesAprovedFile = aprovedFile;
			updatesHistoryFile = historyFile;

            // Each watcher watches the file's directory, filtered to the file's exact name, so
            // every path must include an existing directory or the FileSystemWatcher constructor
            // throws.
            aprovedWatcher = new FileSystemWatcher(Path.GetDirectoryName(updatesAprovedFile), Path.GetFileName(updatesAprovedFile));
			toAuthorizeWatcher = new FileSystemWatcher(Path.GetDirectoryName(updatesToAuthorizeFile), Path.GetFileName(updatesToAuthorizeFile));

            aprovedWatcher.EnableRaisingEvents = true;
			toAuthorizeWatcher.EnableRaisingEvents = true;

            aprovedWatcher.Changed += new FileSystemEventHandler(OnAprovedFileChanged);
			toAuthorizeWatcher.Changed += new FileSystemEventHandler(OnToAuthorizeFileChanged);

            // Created is wired to the same handler as Changed, so a file written for the first
            // time also raises the event; deletions are not watched, so the delete in
            // GetAprovedUpdates raises nothing.
            aprovedWatcher.Created += new FileSystemEventHandler(OnAprovedFileChanged);
			toAuthorizeWatcher.Created += new FileSystemEventHandler(OnToAuthorizeFileChanged);

            // LastAccess is included, so an access to the file, and not only a write, can raise
            // Changed where the file system records access times; a single write can also raise
            // several Changed events.
            aprovedWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess
                                 | NotifyFilters.CreationTime;
			toAuthorizeWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess
									 | NotifyFilters.CreationTime;
        }

		/// <summary>
		/// Construtor
		/// </summary>
		public CommunicationManager(string toAuthorizationFile, string aprovedFile, string historyFile, string offlineApprovedFile)
		{
			updatesToAuthorizeFile = toAuthorizationFile;
			updatesAprovedFile = aprovedFile;
			updatesHistoryFile = historyFile;
			updatesOfflineAprovedFile = offlineApprovedFile;

			aprovedWatcher = new FileSystemWatcher(Path.GetDirectoryName(updatesAprovedFile), Path.GetFileName(updatesAprovedFile));
			// The wiring matches the three-path constructor, plus a third watcher for the offline
			// approved file whose creation or change raises NewOfflineUpdatesAproved.
			offlineInstallerWatcher = new FileSystemWatcher(Path.GetDirectoryName(updatesOfflineAprovedFile), Path.GetFileName(updatesOfflineAprovedFile));
			toAuthorizeWatcher = new FileSystemWatcher(Path.GetDirectoryName(updatesToAuthorizeFile), Path.GetFileName(updatesToAuthorizeFile));

			aprovedWatcher.EnableRaisingEvents = true;
			toAuthorizeWatcher.EnableRaisingEvents = true;
			offlineInstallerWatcher.EnableRaisingEvents = true;

			aprovedWatcher.Changed += new FileSystemEventHandler(OnAprovedFileChanged);
			toAuthorizeWatcher.Changed += new FileSystemEventHandler(OnToAuthorizeFileChanged);
			offlineInstallerWatcher.Changed += new FileSystemEventHandler(OnOfflineInstallerFileChanged);

			aprovedWatcher.Created += new FileSystemEventHandler(OnAprovedFileChanged);
			toAuthorizeWatcher.Created += new FileSystemEventHandler(OnToAuthorizeFileChanged);
			offlineInstallerWatcher.Created += new FileSystemEventHandler(OnOfflineInstallerFileChanged);

			aprovedWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess
								 | NotifyFilters.CreationTime;
			offlineInstallerWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess
								 | NotifyFilters.CreationTime;
			toAuthorizeWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess
									 | NotifyFilters.CreationTime;
		}

        /// <summary>
        /// Delegate de notificação de actualizações a aprovar
        /// </summary>
        public delegate void ToAuthorizationDelegate();

        /// <summary>
        /// Evento do delegate
        /// </summary>
		public event ToAuthorizationDelegate NewUpdatesToAuthorize;

        /// <summary>
        /// Delegate de notificação de mudança de estado das actualizações aprovadas
        /// </summary>
        public delegate void AprovedDelegate();

		/// <summary>
		/// Delegate de notificação de aprovação de update
		/// </summary>
		public delegate void OfflineAprovedDelegate();

        /// <summary>
        /// Evento do delegate
        /// </summary>
        public event AprovedDelegate NewUpdatesAproved;

		/// <summary>
		/// Evento do delegate
		/// </summary>
		public event OfflineAprovedDelegate NewOfflineUpdatesAproved;

        /// <summary>
        /// Adiciona um pedido de aprovação
        /// </summary>
        /// <param name="updatesToAprove">Pedidos a aprovar</param>
        public void AddUpdateToAprove(UpdateAuthorization updatesToAprove)
        {
            // Copies the argument's data into a fresh dataset: the reader yields the argument's
            // tables in order, and Load fills them, by position, into the tables named Updates and
            // UpdateDependencies.
            UpdateAuthorization updateToAprove = new UpdateAuthorization();
            string[] tableNames = { "Updates", "UpdateDependencies" };
			updateToAprove.Load(updatesToAprove.CreateDataReader(), LoadOption.OverwriteChanges, tableNames);

			// Possível conflito de acesso em simultâneo ao ficheiro
			Utils.Utils.DoWithRetry(() =>
			{
				// WriteXml to a path replaces the whole file, so each call leaves only the
				// requests passed in this call, not an accumulation of earlier ones.
				updateToAprove.WriteXml(updatesToAuthorizeFile, XmlWriteMode.WriteSchema);
			}, TimeSpan.FromSeconds(2), 5); // Repetir 5X caso ocorra algum erro
        }

        /// <summary>
        /// Adiciona um pedido de aprovado
        /// </summary>
        /// <param name="updatesAproved">Pedidos aprovados</param>
        public void AddAprovedUpdate(UpdateAuthorization updatesAproved)
        {
            try
            {
                // Rows already in the approved file are read into the argument first, so the file
                // written below holds the old and new approvals together.
                if (File.Exists(updatesAprovedFile))
                {
                    updatesAproved.ReadXml(updatesAprovedFile, XmlReadMode.ReadSchema);
                }
            }
            catch (Exception)
            {
                // A file that cannot be read with its schema is deleted, and then only the
                // argument's own rows are written back.
                if (File.Exists(updatesAprovedFile))
                {
                    File.Delete(updatesAprovedFile);
                }
            }

            string[] tableNames = { "Updates", "UpdateDependencies" };
			updatesAproved.Load(updatesAproved.CreateDataReader(), LoadOption.OverwriteChanges, tableNames);

			// Possível conflito de acesso em simultâneo ao ficheiro
			Utils.Utils.DoWithRetry(() =>
			{
				updatesAproved.WriteXml(updatesAprovedFile, XmlWriteMode.WriteSchema);
			}, TimeSpan.FromSeconds(2), 5); // Repetir 5X caso ocorra algum erro
        }

		/// <summary>
		/// If no handler is subscribed, invoking the event throws and the empty catch discards the
		/// exception; exceptions thrown by subscribers are discarded the same way.
		/// </summary>
		private void OnOfflineInstallerFileChanged(object source, FileSystemEventArgs e)
		{
			try
			{
				NewOfflineUpdatesAproved();
			}
			catch (Exception)
			{
			}
		}

        /// <summary>
        /// Same pattern as OnOfflineInstallerFileChanged, raising NewUpdatesAproved for the
        /// approved file.
        /// </summary>
        private void OnAprovedFileChanged(object source, FileSystemEventArgs e)
        {
            try
            {
                NewUpdatesAproved();
            }
            catch (Exception)
            {
            }
        }

		/// <summary>
		/// Same pattern as OnOfflineInstallerFileChanged, raising NewUpdatesToAuthorize for the
		/// authorization requests file.
		/// </summary>
		private void OnToAuthorizeFileChanged(object source, FileSystemEventArgs e)
        {
            try
            {
				NewUpdatesToAuthorize();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lê  o ficheiro com os  pedidos aprovados
        /// </summary>
        /// <returns>Objecto UpdateAuthorization contendo o estado pedido</returns>
        public UpdateAuthorization GetAprovedUpdates()
        {
            UpdateAuthorization updatesApprovedOrRejected = new UpdateAuthorization();

            if (File.Exists(updatesAprovedFile))
            {
                // The schema stored in the file is ignored, so only data for tables and columns
                // the typed dataset already defines is loaded.
                updatesApprovedOrRejected.ReadXml(updatesAprovedFile, XmlReadMode.IgnoreSchema);
                // The file is consumed by this read: it is deleted, so a second call returns an
                // empty dataset until AddAprovedUpdate writes the file again.
                File.Delete(updatesAprovedFile);
            }

            return updatesApprovedOrRejected;
        }

		/// <summary>
		/// Lê  o ficheiro com os  pedidos a aprovar
		/// </summary>
		/// <returns>Objecto UpdateAuthorization contendo o estado pedido</returns>
		public UpdateAuthorization GetUpdatesToAprove()
		{
			UpdateAuthorization updatesToAprove = new UpdateAuthorization();

			if (File.Exists(updatesToAuthorizeFile))
			{
				// Unlike GetAprovedUpdates, this leaves the file in place, so repeated calls
				// return the same requests.
				updatesToAprove.ReadXml(updatesToAuthorizeFile, XmlReadMode.IgnoreSchema);
			}

			return updatesToAprove;
		}

		/// <summary>
		/// Lê o ficheiro de histórico filtrando apenas os pedidos de Updates
		/// </summary>
		/// <returns>Lista de pedidos na forma de um array de datarows</returns>
		public DataRow[] GetUpdateHistory()
		{
			try
			{
				UpdatesHistory updateHistory = new UpdatesHistory();

				if (File.Exists(updatesHistoryFile))
				{
					// Constraints are turned off so that rows breaking the typed dataset's
					// constraints, such as repeated keys, do not make ReadXml throw before the
					// duplicates are removed.
					updateHistory.EnforceConstraints = false;
					updateHistory.ReadXml(updatesHistoryFile, XmlReadMode.IgnoreSchema);
					RemoveDuplicateRows(ref updateHistory);
				}

				// Keeps every row whose ReleaseTypeID differs from the announcement type, newest
				// ReleaseDate first; when there is no file, the Update table is empty and an empty
				// array is returned.
				return updateHistory.Update.Select("ReleaseTypeID <> '" + ReleaseTypeHelper.Announcement + "'", "ReleaseDate DESC");
			}
			catch (Exception)
			{
				throw;
			}
		}

        /// <summary>
        /// Lê o ficheiro de histórico filtrando apenas os pedidos de Anúncios
        /// </summary>
        /// <returns>Lista de pedidos na forma de um array de datarows</returns>
        public DataRow[] GetAnnoucements()
        {
            try
            {
                UpdatesHistory updateHistory = new UpdatesHistory();

                if (File.Exists(updatesHistoryFile))
                {
                    updateHistory.EnforceConstraints = false;
                    updateHistory.ReadXml(updatesHistoryFile, XmlReadMode.IgnoreSchema);
                    RemoveDuplicateRows(ref updateHistory);
				}

                // Same read as GetUpdateHistory, but the filter keeps only announcement rows,
                // newest first.
                return updateHistory.Update.Select("ReleaseTypeID = '" + ReleaseTypeHelper.Announcement + "'", "ReleaseDate DESC");
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Keeps the first row for each ProductID and ReleaseID pair, in table order, and removes
        /// the later ones; for rows (P1,R1), (P1,R2), (P1,R1), only the third is removed.
        /// </summary>
        private void RemoveDuplicateRows(ref UpdatesHistory dTable)
        {
            List<UpdatesHistory.UpdateRow> rowsToRemove = new List<UpdatesHistory.UpdateRow>();
            List<string> storedPackages = new List<string>();

            foreach(DataRow row in dTable.Update.Rows)
            {
                // The pair is joined with a pipe into one string key; storedPackages is a List, so
                // each Contains call scans every key stored so far.
                string rowValue = row["ProductID"].ToString() + "|" + row["ReleaseID"].ToString();

                if(storedPackages.Contains(rowValue))
                {
                    rowsToRemove.Add((UpdatesHistory.UpdateRow)row);
                }
                else
                {
                    storedPackages.Add(rowValue);
                }
            }
			
            // Rows are removed only after the scan, because removing from Rows while enumerating
            // it would invalidate the enumerator.
            foreach(UpdatesHistory.UpdateRow row in rowsToRemove)
            {
                dTable.Update.Rows.Remove(row);
            }
        }
    }

	/// <summary>
	/// Plain data holder for one exported update package; nothing here ties the Version text to
	/// Major, Minor and Revision.
	/// </summary>
	public class UpdateExportItem
	{
		public bool Selected { get; set; }
		public string Family { get; set; }
        public String FamilyDesc { get; set; }
        public string Line { get; set; }
		public string Application { get; set; }
		public string ApplicationDesc { get; set; }
		public string ProductID { get; set; }
		public string ReleaseID { get; set; }
		public string Version { get; set; }
		public int Major { get; set; }
		public int Minor { get; set; }
		public int Revision { get; set; }
		public string PackageEXE { get; set; }
		public string PackageNotes { get; set; }
		public Configuration.InstallTypeEnum InstallType { get; set; }
	}

	/// <summary>
	/// Named list type for export items, with no added members.
	/// </summary>
	public class UpdateExportList : List<UpdateExportItem>
	{ }
}

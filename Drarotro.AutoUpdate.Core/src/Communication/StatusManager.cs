using System;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;
using Drarotro.AutoUpdate.Core.Properties;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.Xaml;

namespace Drarotro.AutoUpdate.Core.Communication
{
	public class StatusManager
	{
		private const string STATUSFILE =     "Configuration\\status.xml";
		private const string UPDATESFILE =    "Configuration\\checkupdates.xml";
		private FileSystemWatcher statusWatcher = null;
		private FileSystemWatcher checkUpdatesWatcher = null;
		private string path = null;
		
		public StatusManager(string autoUpdatePath)
		{
			try
			{
				// A trailing separator is always added, so a path already ending in a backslash
				// gets a doubled one.
				path = autoUpdatePath + @"\";

				// Quando reinicia o serviço, se existia um pedido de actualização
				// elimina para evitar uma nova verificação
				if (File.Exists(path + UPDATESFILE))
				{
					File.Delete(path + UPDATESFILE);
				}
			}
			catch (Exception)
			{ }
		}

		/// <summary>
		/// Delegate de teste de alterações ao estado
		/// </summary>
		public delegate void StatusChangeDelegate();

		/// <summary>
		/// Evento do delegate
		/// </summary>
		public event StatusChangeDelegate StatusChanged;

		/// <summary>
		/// Delegate de teste para verificar se foi pedido um teste de actualizações 
		/// </summary>
		/// <param name="path">Ficheiro do pedido</param>
		public delegate void CheckUpdatesDelegate(string path);

		/// <summary>
		/// Evento do delegate
		/// </summary>
		public event CheckUpdatesDelegate CheckUpdates;

		/// <summary>
		/// Escolhe os ficheiros a monitorizar e ativa os eventos
		/// </summary>
		/// <param name="Status">Indica se os ficheiros a monitorizar são de estado ou de pedido de verificação de updates</param>
		public void StartWatching(bool Status)
		{
			// True watches the status file for a client; false watches the check request file for
			// the service.
			if (Status)
			{
				statusWatcher = new FileSystemWatcher(Path.GetDirectoryName(path + STATUSFILE), Path.GetFileName(path + STATUSFILE));

				statusWatcher.Changed += new FileSystemEventHandler(statusWatcher_Events);
				statusWatcher.Created += new FileSystemEventHandler(statusWatcher_Events);
				// Deleted is handled too, so clients are also told when the status file
				// disappears.
				statusWatcher.Deleted += new FileSystemEventHandler(statusWatcher_Events);
				statusWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                statusWatcher.EnableRaisingEvents = true;
			}
			else
			{
				checkUpdatesWatcher = new FileSystemWatcher(Path.GetDirectoryName(path + UPDATESFILE), Path.GetFileName(path + UPDATESFILE));

				checkUpdatesWatcher.Created += new FileSystemEventHandler(checkUpdatesWatcher_Events);
				checkUpdatesWatcher.Changed += new FileSystemEventHandler(checkUpdatesWatcher_Events);

				checkUpdatesWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess
									 | NotifyFilters.CreationTime;
                checkUpdatesWatcher.EnableRaisingEvents = true;
			}
		}

		/// <summary>
		/// Serializa e general o ficheiro de estado para leitura por um cliente
		/// </summary>
		/// <param name="status">Estado a gravar em ficheiro</param>
		public void ReportStatus(Status status)
		{
            try
            {
                // Every reported status is logged as well as written to the file.
                LogHandler.Event("Ixriren Deployment Center v3.0", "EngineManager", status.Message, LogHandler.LogImportance.Normal);

                if (!Directory.Exists(Path.GetDirectoryName(path + STATUSFILE)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path + STATUSFILE));
                }

                XamlLoader<Status>.Serialize(path + STATUSFILE, status);
            }
			catch (System.Exception)
			{ }
		}

        /// <summary>
        /// Lê o ficheiro de estado gerado pelo serviço
        /// </summary>
        /// <returns>Estado lido do ficheiro</returns>
        public Status GetStatusReport()
		{
            try
            {
                // The status file itself is checked; when it is missing the Unknown status is
                // returned.
                if (System.IO.File.Exists(path + STATUSFILE))
                {
                    string[] config = { "Drarotro.AutoUpdate.Core.Communication" };
                    return XamlLoader<Status>.Deserialize(path + STATUSFILE, config);
                }
                else
                {
                    return new Status(AutoUpdateStatus.Unknown, Resources.RES_EngineStatus_Unknow, 0, 0, string.Empty);
				}
            }
            catch (Exception error)
            {
                // Rethrowing the caught object resets its stack trace to this line.
                throw error;
            }
        }

		/// <summary>
		/// Escreve um ficheiro de pedido de teste de actualidade no servidor
		/// que será lido pelo serviço
		/// </summary>
		public void CheckForUpdates()
		{
			try
			{
				// The file is overwritten each time; the timestamp content makes every request a
				// real write that raises the watcher.
				StreamWriter writer = new StreamWriter(path + UPDATESFILE, false);
                writer.Write("check for updates @ " + DateTime.Now.ToString(CultureInfo.InvariantCulture));
				writer.Close();
			}
			catch (System.Exception error)
			{
				throw error;
			}
		}

		/// <summary>
		/// Trata do evento de alteração do ficheiro de estado
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void statusWatcher_Events(object sender, FileSystemEventArgs e)
		{
            try
            {
                StatusChanged();
            }
            catch (System.Exception)
            { };
		}

		/// <summary>
		/// Trata do evento de alteração do ficheiro de teste de actualidade
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void checkUpdatesWatcher_Events(object sender, FileSystemEventArgs e)
		{
			try
			{
				// The request file is deleted before the event is raised so each request is
				// handled once; the deletion itself is not watched.
				File.Delete(path + UPDATESFILE);
				// The path passed to handlers names a file that has just been deleted.
				CheckUpdates(path + UPDATESFILE);
			}
			catch (System.Exception)
			{ };
		}
	}
}

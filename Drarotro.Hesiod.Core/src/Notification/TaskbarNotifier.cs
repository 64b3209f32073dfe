/*
 * Shows messages to desktop users through files. Each public notify method wraps the text in a
 * TaskbarNotificationMessage with a fixed title and an icon. Notify then clears the Notify folder
 * under the product install directory, starts the tray executable for every logged-on user, waits,
 * and serializes the message there as XAML. ReadNotify deserializes such a file back. The install
 * directory comes from the product's registry key under LocalMachine, which must exist.
 */
using System;
using System.IO;

using Microsoft.Win32;

using Drarotro.Hesiod.Core.Xaml;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Hesiod.Core.Logging.Constants;
using Drarotro.Hesiod.Core.Logging;
using Drarotro.Hesiod.Core.Registry;
using System.Threading;

namespace Drarotro.Hesiod.Core.Notification
{
    public sealed class TaskbarNotifier
    {
        private const string TITLE = "Ixriren Windows Services v3.0";

        //Filter used when a file is being written for notification
        public const string PATH = @"Notify\";
        public const string FILTER = "message_*.xml";

        public static void MessageNotify(string message)
        {
            TaskbarNotificationMessage taskbarNotificationMessage = new TaskbarNotificationMessage(TITLE, message, HesiodToolTipIcon.None);
            Notify(taskbarNotificationMessage);
        }

        public static void MessageBoxNotify(string message)
        {
            TaskbarNotificationMessage taskbarNotificationMessage = new TaskbarNotificationMessage(TITLE, message, HesiodToolTipIcon.Info);
            taskbarNotificationMessage.MessageBox = true;
            Notify(taskbarNotificationMessage);
        }

        public static void InformationNotify(string message)
        {
            TaskbarNotificationMessage taskbarNotificationMessage = new TaskbarNotificationMessage(TITLE, message, HesiodToolTipIcon.Info);
            Notify(taskbarNotificationMessage);
        }

        public static void WarningNotify(string message)
        {
            TaskbarNotificationMessage taskbarNotificationMessage = new TaskbarNotificationMessage(TITLE, message, HesiodToolTipIcon.Warning);
            Notify(taskbarNotificationMessage);
        }

        public static void ErrorNotify(string message)
        {
            TaskbarNotificationMessage taskbarNotificationMessage = new TaskbarNotificationMessage(TITLE, message, HesiodToolTipIcon.Error);
            Notify(taskbarNotificationMessage);
        }

        private static void Notify(TaskbarNotificationMessage notification)
        {
            try
            {
                // Earlier message files are deleted first, so an unread earlier message is
                // replaced rather than queued.
                FileSystemHelper.DeleteAllFiles(NotificationDir());
                
                LaunchTrayApp();
                // The thread blocks for three seconds between the launch and the file write, so
                // every notify call takes at least that long.
                Thread.Sleep(3000);

                // An empty message still clears the folder and launches the tray app, but writes
                // no file. The file name is FILTER with the asterisk replaced by the current time
                // as a Windows file time, with ".xml" then appended.
                if (notification.Message.Length>0)
                    XamlLoader<TaskbarNotificationMessage>.Serialize(NotificationDir() + FILTER.Replace("*", DateTime.Now.ToFileTime().ToString()) + ".xml", notification);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static void LaunchTrayApp()
        {
            // This value name differs in case from the one NotificationDir reads. Registry value
            // names are case-insensitive, so both read the same directory.
            RegistryKey key = global::Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryProxy.PwsRegistryKeyPath, false);
            string productDir = (string)key.GetValue("ProductInstallDir");
            key.Close();

            productDir += @"\bin\Drarotro.Hesiod.TaskbarNotification300.exe";

            ProcessAsUser.LaunchToAllLoggedOnUsers(productDir, "Drarotro.Hesiod.TaskbarNotification300", false);
        }

        public static TaskbarNotificationMessage ReadNotify(string file)
        {
            // Lists the namespace that holds TaskbarNotificationMessage.
            string[] namespaces = { "Drarotro.Hesiod.Core.Notification" };

            try
            {
                return XamlLoader<TaskbarNotificationMessage>.Deserialize(file, namespaces);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static string NotificationDir()
        {
            // Example: an install directory X:\Prod becomes X:\Prod\Notify\. The trailing
            // backslash lets callers append file names directly, and the folder is created if it
            // is missing.
            string productDir = RegistryProxy.ReadRegistryValue(Microsoft.Win32.Registry.LocalMachine, RegistryProxy.PwsRegistryKeyPath, "PRODUCTINSTALLDIR");

            if (!productDir.EndsWith(@"\"))
                productDir += @"\";

            productDir += PATH;

            if (!Directory.Exists(productDir))
            {
                Directory.CreateDirectory(productDir);
            }
            
            return productDir;
        }
    }

    [Serializable]
    public class TaskbarNotificationMessage
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public int Icon { get; set; }
        public bool MessageBox { get; set; }

        /// <summary>
        /// XAML object creation needs a public parameterless constructor and settable properties to
        /// rebuild the message from a file.
        /// </summary>
        public TaskbarNotificationMessage() { }

        public TaskbarNotificationMessage(string title, string message, HesiodToolTipIcon icon)
        {
            Title = title;
            Message = message;

            // Icon holds the HesiodToolTipIcon value as an int.
            Icon = (int)icon;
        }
    }
}

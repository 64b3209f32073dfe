/*
 * Tracks commands placed in the machine-wide RunOnce registry key so this process can run them
 * itself. BackupKeyBaseline first snapshots the key into a baseline XML file in configPath.
 * AddRecentOperations later records each value missing from that snapshot into an operations XML
 * file, merging with earlier calls. ExecuteRunOnceOperations then runs the recorded commands and
 * deletes both files. The three *_REBOOT values are left out at every step, and value names are
 * turned into XML element names so ReadStoredContent can read the files back.
 */
using Drarotro.AutoUpdate.Core.Properties;
using Drarotro.Hesiod.Core.Impersonation;
using Drarotro.Hesiod.Core.ProcessHelper;
using Drarotro.Hesiod.Core.Notification;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Xml;

namespace Drarotro.AutoUpdate.Core
{
    public static class RunOnceHelper
    {
        private const string C_RUNONCEBASELINE = "RunOnceBaseline.xml";
        private const string C_RUNONCEOPERATIONS = "RunOnceOperations.xml";

        public static int BackupKeyBaseline(string configPath)
        {
            int count = 0;
            string baseline_file = Path.Combine(configPath, C_RUNONCEBASELINE);
            var lines = new Dictionary<string, string>();
            RegistryKey key = Registry.LocalMachine.OpenSubKey(GlobalConst.cRUNONCEKEY, false);
            foreach (var value in key.GetValueNames())
            {
                // The three reboot entries never enter the baseline and never count toward the
                // returned number.
                if (!value.Equals("AWS_REBOOT") && !value.Equals("AUP_REBOOT") && !value.Equals("AUC_REBOOT"))
                {
                    // Spaces become underscores and other invalid characters are encoded, giving a
                    // legal XML element name; names that encode alike, such as 'a b' and 'a_b',
                    // keep only the first one seen.
                    string keyname = XmlConvert.EncodeName(value.Replace(' ', '_'));
                    if (!lines.ContainsKey(keyname))
                    {
                        lines.Add(keyname, key.GetValue(value).ToString());
                        count++;
                    }
                }
            }
            key.Close();
            if (File.Exists(baseline_file))
            {
                File.Delete(baseline_file);
            }
            new XElement("root", lines.Select(kv => new XElement(kv.Key, kv.Value))).Save(baseline_file, SaveOptions.OmitDuplicateNamespaces);
            // The returned count equals the number of elements written to the baseline file.
            return count;
        }


        public static Dictionary<string, string> AddRecentOperations(string configPath)
        {
            // A missing baseline file yields an empty dictionary, so every current value other
            // than the reboot entries then counts as new.
            var previous_ops = ReadStoredContent(Path.Combine(configPath, C_RUNONCEBASELINE));
            var lines = new Dictionary<string, string>();
            string operations_file = Path.Combine(configPath, C_RUNONCEOPERATIONS);
            RegistryKey key = Registry.LocalMachine.OpenSubKey(GlobalConst.cRUNONCEKEY, false);
            if (File.Exists(operations_file))
            {
                lines = ReadStoredContent(operations_file);
            }
            foreach (var value in key.GetValueNames())
            {
                var kv = new KeyValuePair<string, string>(value, key.GetValue(value).ToString());
                string keyname = XmlConvert.EncodeName(kv.Key.Replace(' ', '_'));
                // An entry is skipped only when both its encoded name and its value match the
                // baseline; with baseline X='a.exe' and the key now holding X='b.exe' and
                // Y='c.exe', both X and Y are recorded.
                if (previous_ops.Contains(new KeyValuePair<string, string>(keyname, kv.Value)) || kv.Key.Equals("AWS_REBOOT") || kv.Key.Equals("AUP_REBOOT") || kv.Key.Equals("AUC_REBOOT"))
                    continue;

                // Entries already in the operations file win over the registry, so a name keeps
                // the value first recorded for it.
                if (!lines.ContainsKey(keyname))
                {
                    lines.Add(keyname, kv.Value);
                }
            }
            new XElement("root", lines.Select(kv => new XElement(kv.Key, kv.Value)))
                .Save(operations_file, SaveOptions.OmitDuplicateNamespaces);
            key.Close();
            previous_ops = null;
            // Returns the merged set just saved, including entries carried over from earlier
            // calls.
            return lines;
        }


        public static void ExecuteRunOnceOperations(string configPath)
        {
            // RUNONCE FILE
            string operations_file = Path.Combine(configPath, C_RUNONCEOPERATIONS);
            // With no operations file nothing runs, and the baseline file is left in place.
            if (!File.Exists(operations_file))
                return;

            string baseline_file = Path.Combine(configPath, C_RUNONCEBASELINE);
            Dictionary<string, string> ops = ReadStoredContent(operations_file);
            if (ops.Count > 0)
            {
                TaskbarNotifier.InformationNotify(Resources.RES_ExecuteRunOnce1);
            }
            foreach (KeyValuePair<string, string> op in ops)
            {
                // An exception from one command is discarded so the remaining commands still run.
                try
                {
                    // Commands containing the installer name are split into executable path and
                    // arguments; the arguments are only what follows the first "setup.exe " with a
                    // trailing space, and a command without it is run as a plain command line.
                    if (op.Value.Contains("setup.exe "))
                    {
                        // Example: 'C:\x\setup.exe /q' splits into 'C:\x\' and '/q', and the
                        // executable is rebuilt as 'C:\x\setup.exe'; only the second piece is
                        // passed, so any text after a second 'setup.exe ' is dropped.
                        var splitted = op.Value.Split(new[] { "setup.exe " }, StringSplitOptions.None);
                        if (Impersonation.impersonationActive)
                        {
                            Impersonation.ExecuteImpersonatedSyncCommand(splitted[0] + "setup.exe", splitted[1]);
                        }
                        else
                        {
                            ProcessHelper.ExecuteSyncCommand(splitted[0] + "setup.exe", splitted[1]);
                        }
                    }
                    else ProcessHelper.ExecuteSyncCommandLine(op.Value);
                }
                catch (Exception) { }
            }
            if (ops.Count > 0)
            {
                TaskbarNotifier.InformationNotify(Resources.RES_ExecuteRunOnce2);
            }
            // Both files are removed after the loop even when commands failed, so a later call
            // does not run the same commands again.
            File.Delete(operations_file);
            if (File.Exists(baseline_file))
            {
                File.Delete(baseline_file);
            }
            ops = null;
        }

        /// <summary>
        /// Each child element of the root becomes one entry keyed by its element name; a missing
        /// file yields an empty dictionary.
        /// </summary>
        private static Dictionary<string, string> ReadStoredContent(string file)
        {
            if (File.Exists(file))
                return XElement.Parse(File.ReadAllText(file))
                    .Elements()
                    .ToDictionary(k => k.Name.ToString(), v => v.Value.ToString());

            return new Dictionary<string, string>();
        }

    }
}

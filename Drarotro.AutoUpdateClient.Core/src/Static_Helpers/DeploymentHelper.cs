/*
 * Tells whether an application is registered under HKLM by checking only whether a registry subkey
 * exists. The subkey path is built from the family, line and application names after some of those
 * names are normalized.
 */
using Microsoft.Win32;
using Drarotro.Hesiod.Core.Registry;
using System;

namespace Drarotro.AutoUpdateClient.Core.Static_Helpers
{
    public static class DeploymentHelper
    {
        public static bool isAppInstalled(string aupKey, string Family, string Line, string App, bool UniqueInstaller)
        {
            bool exists = false;

            // Every "DFP" is removed from the family name, so for example "DFPX" becomes "X".
            if (Family.Contains("DFP"))
            {
                //DFP && DFS
                Family = Family.Replace("DFP", "");
            }

            if (App.Equals("PLT", StringComparison.OrdinalIgnoreCase))
            {
                App = "ADM";
            }

            if (UniqueInstaller)
            {
                // For a unique installer, the fixed services path is tried first and the aupKey
                // path second; a key at either path yields true, and each opened key is closed at
                // once.
                RegistryKey rkey = Registry.LocalMachine.OpenSubKey(RegistryProxy.ServicesRegKeyPath + "\\Ixriren AutoUpdate\\Applications\\" + Family + "\\" + Line + "\\" + App);
                if (rkey != null)
                {
                    exists = true;
                    rkey.Close();
                }

                if (!exists)
                {
                    rkey = Registry.LocalMachine.OpenSubKey(aupKey + "\\Applications\\" + Family + "\\" + Line + "\\" + App);
                    if (rkey != null)
                    {
                        exists = true;
                        rkey.Close();
                    }
                }
                rkey = null;
            }
            else
            {
                // Otherwise only the aupKey path is checked.
                RegistryKey rkey = Registry.LocalMachine.OpenSubKey(aupKey + "\\Applications\\" + Family + "\\" + Line + "\\" + App);
                if (rkey != null)
                {
                    exists = true;
                    rkey.Close();
                }
            }

            return exists;
        }
    }
}

// STAND-IN for the InstallShield installers (setup.exe) that the deploy code starts silently
// ("setup.exe -s -f1"answer.iss" -f2"setup.log""). It does what the callers check afterwards:
// writes the setup log with [ResponseResult] ResultCode, sets the application's VERSION in the
// registry (HKLM) and exits with the exit code. What to do comes from the [Setup] section of
// Setup.ini beside this exe, overridden by a [Setup] section in the answer file:
//   ResultCode=0         the code written to the log (0 = success)
//   ExitCode=0           the process exit code (3010 = success, reboot needed; on Linux an exit
//                        code is taken modulo 256, so 3010 arrives as 194)
//   RegistryKey=SOFTWARE\...\Applications\F\L\APP   key that receives Version (optional)
//   Version=10.0.0       the VERSION value written there
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Drarotro.Stubs.Setup
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string answerFile = null, logFile = null;
            foreach (var arg in args)
            {
                if (arg.StartsWith("-f1", StringComparison.OrdinalIgnoreCase)) answerFile = arg.Substring(3).Trim('"');
                else if (arg.StartsWith("-f2", StringComparison.OrdinalIgnoreCase)) logFile = arg.Substring(3).Trim('"');
            }

            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // InstallShield's defaults: setup.iss beside setup.exe, the log beside the answer file.
            if (string.IsNullOrEmpty(answerFile)) answerFile = Path.Combine(exeDir, "setup.iss");
            if (string.IsNullOrEmpty(logFile)) logFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(answerFile)), "setup.log");

            var settings = ReadSection(Path.Combine(exeDir, "Setup.ini"), "Setup");
            foreach (var kv in ReadSection(answerFile, "Setup"))
                settings[kv.Key] = kv.Value;

            string value;
            int resultCode = settings.TryGetValue("ResultCode", out value) ? int.Parse(value) : (File.Exists(answerFile) ? 0 : -5);
            int exitCode = settings.TryGetValue("ExitCode", out value) ? int.Parse(value) : 0;

            if (resultCode == 0 && settings.TryGetValue("RegistryKey", out value) && settings.ContainsKey("Version"))
            {
                using (var key = Registry.LocalMachine.CreateSubKey(value))
                {
                    key.SetValue("VERSION", settings["Version"]);
                    key.Flush();
                }
            }

            using (var log = new StreamWriter(logFile, false))
            {
                log.WriteLine("[InstallShield Silent]");
                log.WriteLine("Version=v7.00");
                log.WriteLine("File=Log File");
                log.WriteLine("[ResponseResult]");
                log.WriteLine("ResultCode=" + resultCode);
            }

            return exitCode;
        }

        private static Dictionary<string, string> ReadSection(string file, string section)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(file))
                return result;

            bool inSection = false;
            foreach (var raw in File.ReadAllLines(file))
            {
                var line = raw.Trim();
                if (line.StartsWith("["))
                    inSection = line.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                else if (inSection && line.Contains("="))
                    result[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return result;
        }
    }
}

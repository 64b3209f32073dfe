/*
 * Exercises the core helpers against real resources: a shell process, temp files, the shared log
 * file, keys under HKCU, and a loopback SMTP server. Each test that creates a file or key removes
 * it in a finally block, so a failed assertion leaves nothing behind. The mail test runs a minimal
 * SMTP responder on a pool task and records the RCPT and DATA lines. DecodedParts then turns the
 * base64 MIME parts back into text, so the body can be searched.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Drarotro.Hesiod.Core.Configuration;
using Drarotro.Hesiod.Core.Cryptography;
using Drarotro.Hesiod.Core.Exceptions;
using Drarotro.Hesiod.Core.Log;
using Drarotro.Hesiod.Core.RecurrenceCalendar;
using Drarotro.Hesiod.Core.Utils;
using Drarotro.Hesiod.Core.Xaml;
using Microsoft.Win32;
using Xunit;
using HesiodImpersonation = Drarotro.Hesiod.Core.Impersonation.Impersonation;
using HesiodMail = Drarotro.Hesiod.Core.Mail.Mail;
using HesiodProcessHelper = Drarotro.Hesiod.Core.ProcessHelper.ProcessHelper;

namespace Drarotro.Tests.Hesiod
{
    public class CoreJobsTests
    {
        private static string TempFile(string extension)
        {
            // Only builds a unique path and creates no file; the GUID keeps concurrent tests from
            // sharing a name.
            return Path.Combine(Path.GetTempPath(), "Hesiod" + Guid.NewGuid().ToString("N") + extension);
        }

        [Fact]
        public void ProcessHelper_ExecuteSyncCommand_ReturnsTheExitCode()
        {
            // An exit code of 3, rather than 0 or 1, shows that the process's actual exit code is
            // passed back.
            Assert.Equal(3, HesiodProcessHelper.ExecuteSyncCommand("/bin/sh", "-c \"exit 3\""));
        }

        [Fact]
        public void Cryptography_RoundTrips_AndMd5GivesTheFilesChecksum()
        {
            // The non-ASCII "ö" checks that the text encoding survives the round trip.
            Assert.Equal("Pass wörd", CryptographyService.Decrypt(CryptographyService.Encrypt("Pass wörd")));

            RijndaelEncryptor encryptor = new RijndaelEncryptor();
            // The same instance, with the keys it generated, both encrypts and decrypts.
            encryptor.GenerateKeys();
            Assert.Equal("user=admin;pwd=x", encryptor.DecryptText(encryptor.EncryptText("user=admin;pwd=x")));

            string file = TempFile(".txt");
            File.WriteAllText(file, "abc");
            try
            {
                // The expected checksum is in base64 form, not hex.
                Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", new Md5FileChecksumGenerator().Generate(file));
            }
            finally { File.Delete(file); }
            // The file is gone by now, so this checks that a read failure comes out as
            // HesiodCoreException.
            Assert.Throws<HesiodCoreException>(() => new Md5FileChecksumGenerator().Generate(file));
        }

        [Fact]
        public void LogHandler_WritesAnEntry()
        {
            // A unique marker lets Single find exactly this entry in a log file that other runs
            // also write to.
            string marker = Guid.NewGuid().ToString("N");
            LogHandler.Trace("Ixriren Deployment Center v3.0", "EngineManager", marker, LogHandler.LogImportance.High);

            string line = File.ReadAllLines(LogHandler.LogFile).Single(l => l.Contains(marker));
            // Fields appear in the entry in the order they were passed, separated by " | ", after
            // the level name.
            Assert.Contains("Trace | High | Ixriren Deployment Center v3.0 | EngineManager | " + marker, line);
        }

        [Fact]
        public void IniFileAccessHelper_WritesAndReads_AMissingKeyGivesEmpty()
        {
            string file = TempFile(".ini");
            try
            {
                // Reading from a file that does not exist yet gives an empty string rather than an
                // exception.
                Assert.Equal("", IniFileAccessHelper.IniReadValue(file, "Servidor", "Apls"));

                IniFileAccessHelper.IniWriteValue(file, "Servidor", "Apls", "ERP");
                IniFileAccessHelper.IniWriteValue(file, "POSTOS", "PC1", "1");
                IniFileAccessHelper.IniWriteValue(file, "Servidor", "WorkstationsLockedByService", "1");
                // The lowercase section name overwrites the existing Apls value: the read below
                // gets "ERP;CRM", and EnumSection still shows one section with two keys.
                IniFileAccessHelper.IniWriteValue(file, "servidor", "Apls", "ERP;CRM");

                Assert.Equal("ERP;CRM", IniFileAccessHelper.IniReadValue(file, "Servidor", "Apls"));
                Assert.Equal("1", IniFileAccessHelper.IniReadValue(file, "Servidor", "WorkstationsLockedByService"));
                Assert.Equal("", IniFileAccessHelper.IniReadValue(file, "Servidor", "Missing"));
                // Keys come back in the order they were first written; the overwritten Apls keeps
                // its first place.
                Assert.Equal(new[] { "Apls", "WorkstationsLockedByService" }, new IniParseHelper(file).EnumSection("Servidor").Keys.ToArray());
                Assert.Equal("1", new IniParseHelper(file).EnumSection("POSTOS")["PC1"]);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void RegistryConfigUtils_ChecksTheParameterConditionsAgainstTheRegistry()
        {
            // A unique subkey under HKCU avoids collisions; DeleteSubKeyTree in the finally block
            // removes it with its values.
            string subKey = @"SOFTWARE\DrarotroTests\Hesiod" + Guid.NewGuid().ToString("N");
            // The helpers take the full path, including the hive name.
            string path = @"HKEY_CURRENT_USER\" + subKey;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
                key.SetValue("Version", "10.2.1");
            try
            {
                Assert.True(RegistryConfigUtils.RegistryKeyExists(path));
                Assert.True(RegistryConfigUtils.RegistryValueExists(path, "Version"));
                Assert.False(RegistryConfigUtils.RegistryValueExists(path, "Missing"));
                Assert.False(RegistryConfigUtils.RegistryKeyExists(path + @"\Missing"));

                DataTable conditions = new DataTable();
                foreach (string column in new[] { "RegistryKey", "RegistryValue", "Condition", "ReferenceValue" })
                    conditions.Columns.Add(column);
                // Each Rows.Add returns the new row, which is passed straight on. "10.2.1"
                // compared as a version is at least "10.2", so the greater-or-equal condition
                // holds and the less-than condition below fails.
                Assert.True(RegistryConfigUtils.RegistryConditionValidated(conditions.Rows.Add(path, "Version", "VERSIONGREATEROREQUALTHAN", "10.2")));
                Assert.False(RegistryConfigUtils.RegistryConditionValidated(conditions.Rows.Add(path, "Version", "VERSIONLESSTHAN", "10.2")));
                // A condition on a missing value evaluates to false instead of throwing.
                Assert.False(RegistryConfigUtils.RegistryConditionValidated(conditions.Rows.Add(path, "Missing", "VERSIONGREATERTHAN", "1.0")));
                // VALUEEQUALTO ignores case, so "Sim" matches "sim".
                Assert.True(RegistryConfigUtils.CompareTextConditions("VALUEEQUALTO", "Sim", "sim"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(subKey); }
        }

        [Fact]
        public void XamlLoader_RoundTripsAScheduleConfiguration()
        {
            ScheduleConfiguration schedule = new ScheduleConfiguration { CalendarType = RecurrenceCalendarType.Periodic };
            schedule.RecurrenceCalendar = new WeeklyRecurrence
            {
                StartDate = new DateTime(2024, 1, 1),
                RecursOnWednesday = true,
                DailyRecurrenceStartTime = new TimeSpan(14, 37, 0),
                DailyRecurrenceEndTime = new TimeSpan(23, 59, 59)
            };
            string file = TempFile(".xml");
            try
            {
                XamlLoader<ScheduleConfiguration>.Serialize(file, schedule);
                // The namespace list is passed on deserialization; serialization takes none.
                ScheduleConfiguration read = XamlLoader<ScheduleConfiguration>.Deserialize(file, new[] { "Drarotro.Hesiod.Core.Configuration" });

                Assert.Equal(RecurrenceCalendarType.Periodic, read.CalendarType);
                WeeklyRecurrence weekly = Assert.IsType<WeeklyRecurrence>(read.RecurrenceCalendar);
                Assert.True(weekly.RecursOnWednesday);
                Assert.Equal(new TimeSpan(14, 37, 0), weekly.DailyRecurrenceStartTime);
                // 10 Jan 2024 is a Wednesday, and 15:00 lies inside 14:37–23:59:59, so the
                // deserialized schedule still falls in a run.
                Assert.True(weekly.IsInRun(new DateTime(2024, 1, 10, 15, 0, 0)));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void Impersonation_StopsAtLogonUser()
        {
            // Mono has no advapi32 LogonUser: the logon is followed up to that call.
            Exception ex = Record.Exception(() => HesiodImpersonation.BeginImpersonateGivenUser("DOMAIN", "secret", "bob", false));
            // The exception text is the assertion message, so an unexpected exception type shows
            // what it was.
            Assert.True(ex is DllNotFoundException || ex is EntryPointNotFoundException, ex.ToString());
            // After the failed logon, the static flag still reports that no impersonation is
            // active.
            Assert.False(HesiodImpersonation.impersonationActive);
        }

        [Fact]
        public void Mail_SendMailMessage_DeliversToTheSmtpServer()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            StringBuilder rcpt = new StringBuilder();
            StringBuilder data = new StringBuilder();
            Task server = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
                using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                {
                    // The 220 greeting must come first, because an SMTP client waits for it before
                    // sending commands.
                    writer.WriteLine("220 localhost SMTP");
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Only the comparison uses upper case; rcpt records the line as it was
                        // sent.
                        string command = line.ToUpperInvariant();
                        if (command.StartsWith("RCPT TO")) rcpt.Append(line);
                        // After DATA, lines are collected until the lone "." that ends an SMTP
                        // message body.
                        if (command == "DATA")
                        {
                            writer.WriteLine("354 go ahead");
                            while ((line = reader.ReadLine()) != ".") data.AppendLine(line);
                            writer.WriteLine("250 queued");
                        }
                        else if (command == "QUIT") { writer.WriteLine("221 bye"); break; }
                        else writer.WriteLine("250 ok");
                    }
                }
            });
            try
            {
                HesiodMail.SendMailMessage("admin@example.test", "service@example.test", "Reboot needed",
                    "KB1 installed", "127.0.0.1", "", "", port, false);
                // Waits up to 10 s for the client to send QUIT. Stopping the listener in finally
                // also ends a server task that is still blocked waiting for a connection.
                Assert.True(server.Wait(10000));
            }
            finally { listener.Stop(); }

            Assert.Contains("<admin@example.test>", rcpt.ToString());
            string message = data.ToString();
            // This name is checked in the raw message, outside the encoded parts.
            Assert.Contains("ixriren.jpg", message);
            string body = DecodedParts(message);
            Assert.Contains("KB1 installed", body);
            Assert.Contains("Under a previously configured notification", body);
            // No "$$" marker remains anywhere in the raw or decoded text.
            Assert.DoesNotContain("$$", body);
        }

        /// <summary>
        /// Returns the whole message, followed by the decoded text of each run of consecutive
        /// base64-looking lines.
        /// </summary>
        private static string DecodedParts(string message)
        {
            // Base64 blocks of the MIME parts, decoded; other lines as they are.
            StringBuilder text = new StringBuilder(message);
            StringBuilder block = new StringBuilder();
            // An empty line is appended so that a block running to the end of the message is still
            // decoded.
            foreach (string line in message.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Concat(new[] { "" }))
            {
                // Plain words such as "DATA" also pass this test, so some blocks are not really
                // base64.
                if (line.Length > 0 && line.All(c => char.IsLetterOrDigit(c) || c == '+' || c == '/' || c == '='))
                    block.Append(line);
                else if (block.Length > 0)
                {
                    // Blocks that are not valid base64 are dropped. For example, the
                    // five-character line "hello" has a length that is not a multiple of 4, so it
                    // throws FormatException.
                    try { text.Append(Encoding.UTF8.GetString(Convert.FromBase64String(block.ToString()))); } catch (FormatException) { }
                    block.Clear();
                }
            }
            return text.ToString();
        }
    }
}

/*
 * Tests two helpers on their own: InstallationHelper.GenerateIss, which fills the tags of an
 * answer-file template, and Logger, which writes install events to an XML file.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Drarotro.Platform.WebInstaller.Core;
using Xunit;

namespace Drarotro.Tests.WebInstaller
{
    public class InstallerPartsTests
    {
        [Fact]
        public void GenerateIss_FillsTheTags()
        {
            string folder = Path.Combine(Path.GetTempPath(), "iss-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The template's name, AWSUnico.iss, matches the "AWS" and "Unico" arguments given
                // below. Each tag is replaced, <TAG_RESULT> by nothing, so "Result=<TAG_RESULT>1"
                // becomes "Result=1".
                File.WriteAllText(Path.Combine(folder, "AWSUnico.iss"), "[SdAskDestPath-0]\r\nszDir=<TAG_PATH>\r\nResult=<TAG_RESULT>1\r\n[End]\r\n");

                string iss = InstallationHelper.GenerateIss(@"C:\Drarotro", "AWS", "Unico", folder);

                Assert.Equal(new[] { "[SdAskDestPath-0]", @"szDir=C:\Drarotro", "Result=1", "[End]" }, File.ReadAllLines(iss));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Logger_WritesItsXmlEvents()
        {
            string file = Path.GetTempFileName();
            try
            {
                var log = new Logger();
                // A success with the reboot flag set is logged as Reboot, and a failure as Error,
                // as the expected entity/type pairs show.
                log.LogInstallEnd(true, true, "ERP", string.Empty);
                log.LogInstallEnd(false, false, "CRM", "setup failed");

                log.WriteEventsToFile(file);

                var events = XDocument.Load(file).Descendants("InstallEvent")
                    .Select(e => e.Element("Entity").Value + "/" + e.Element("EventType").Value).ToArray();
                Assert.Equal(new[] { "ERP/Reboot", "CRM/Error" }, events);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

/*
 * Checks small CloudServices helpers. LogHandler.ApplicationLogFile must append only to a log file
 * that already exists. ExtensionsManager must load a MEF export from an assembly compiled into a
 * temporary folder. RetryHandler.Execute must rerun a failing call and then rethrow the last
 * error. The GetString extension must pick a culture's text out of a resource XML string.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Drarotro.Core.CloudServices;
using Microsoft.CSharp;
using Xunit;

namespace Drarotro.Tests.CloudServices
{
    public interface IGreetingPlugin
    {
        string Greeting { get; }
    }

    public class LogAndHelpersTests
    {
        [Fact]
        public void ApplicationLogFile_WritesOnlyWhileTheFileExists()
        {
            string logFile = Path.Combine(Path.GetTempPath(), "cloudservices-" + Guid.NewGuid().ToString("N") + ".log");

            LogHandler.ApplicationLogFile(logFile, "not written");
            // No file existed, so the call must not have created one.
            Assert.False(File.Exists(logFile));

            File.WriteAllText(logFile, string.Empty);
            LogHandler.ApplicationLogFile(logFile, "written", "source");
            string text = File.ReadAllText(logFile);
            File.Delete(logFile);
            LogHandler.ApplicationLogFile(logFile, "not written either");

            // The written line holds tab-separated fields after a leading field: the machine name,
            // then the source, then the message.
            Assert.Contains("\t" + Environment.MachineName + "\tsource\twritten", text);
            Assert.False(File.Exists(logFile));
        }

        [Fact]
        public void LoadPluginsFrom_LoadsTheExportOfAFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cloudservices-plugins-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var parameters = new CompilerParameters(new[] { typeof(IGreetingPlugin).Assembly.Location, typeof(ExportAttribute).Assembly.Location },
                Path.Combine(folder, "GreetingPlugin.dll"));
            // The plugin is compiled at run time against this test assembly and
            // System.ComponentModel.Composition, and it exports IGreetingPlugin, so the folder
            // holds exactly one matching export.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                "[System.ComponentModel.Composition.Export(typeof(Drarotro.Tests.CloudServices.IGreetingPlugin))]" +
                "public class GreetingPlugin : Drarotro.Tests.CloudServices.IGreetingPlugin { public string Greeting { get { return \"hello from the folder\"; } } }");
            Assert.Empty(compiled.Errors);

            var plugins = ExtensionsManager<IGreetingPlugin>.LoadPluginsFrom(folder).ToList();

            Assert.Equal("hello from the folder", Assert.Single(plugins).Greeting);
        }

        [Fact]
        public void RetryHandler_RetriesThenRethrows()
        {
            int calls = 0;

            var error = Assert.Throws<InvalidOperationException>(() =>
                RetryHandler.Execute<int>(2, 10, () => { calls++; throw new InvalidOperationException("attempt " + calls); }));

            // With 2 retries the action runs once plus two more times, 3 calls in all, and the
            // exception from the third attempt is the one rethrown.
            Assert.Equal(3, calls);
            Assert.Equal("attempt 3", error.Message);
        }

        [Fact]
        public void GetString_ReadsTheCulturesText_ElseReturnsTheInput()
        {
            string resource = "<resource><value lcid=\"1033\">Text</value><value lcid=\"3082\">Texto</value></resource>";

            // lcid 3082 matches a value element and returns its text, while 1031 matches none, so
            // the whole input string comes back unchanged.
            Assert.Equal("Texto", resource.GetString(3082));
            Assert.Equal(resource, resource.GetString(1031));
        }
    }
}

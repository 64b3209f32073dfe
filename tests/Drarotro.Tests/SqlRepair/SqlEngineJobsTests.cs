/*
 * Drives SqlEngine's static jobs (InitContext, StartAnalysis and ExecuteAnalysisScripts) against
 * an in-process TdsServer built from SqlServerSample.xml, with a fresh server for each test
 * through the constructor and Dispose. Each test initialises the engine and analyses, then reads
 * the shared SqlEngine.AnalysisOperations list, which later calls replace or annotate. Between
 * calls a test edits the server's Model to rename a file, change the product version or set the
 * machine name, then checks the proposals and errors the engine derives from it. The wizard report
 * tests reuse StartStandIn and ConnectionString.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Drarotro.SqlRepair.Engine;
using SqlServerStandIn;
using Xunit;

namespace Drarotro.Tests.SqlRepair
{
    /// <summary>SqlEngine keeps static state: its tests run one at a time, after all parallel ones.</summary>
    [CollectionDefinition("SqlEngine", DisableParallelization = true)]
    public class SqlEngineCollection
    {
    }

    /// <summary>The engine's jobs against the SQL Server stand-in, started in-process on a free
    /// loopback port with the shipped sample model (ERP database and its files off target).</summary>
    [Collection("SqlEngine")]
    public class SqlEngineJobsTests : IDisposable
    {
        readonly TdsServer _server;
        readonly string _cs;

        public SqlEngineJobsTests()
        {
            _server = StartStandIn();
            _cs = ConnectionString(_server, "Stand-in#1");
        }

        public void Dispose() => _server.Stop();

        public static TdsServer StartStandIn()
        {
            // The server is given port 0, and ConnectionString reads the real port back from
            // server.Port after Start.
            var server = new TdsServer(Model.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServerSample.xml")), 0);
            server.Start();
            return server;
        }

        // Enlist=false: Mono's WCF transaction channels (opened by other tests on the same xunit
        // thread) complete a TransactionScope they never dispose, and SqlClient would trip on it.
        public static string ConnectionString(TdsServer server, string password)
        {
            return "Data Source=127.0.0.1," + server.Port + ";User ID=sa;Password=" + password + ";Connect Timeout=5;Enlist=false";
        }

        static string[] Analyse(string cs)
        {
            SqlEngine.InitContext(cs);
            SqlEngine.StartAnalysis();
            // Each operation becomes one line of space-joined fields, so an empty DatabaseName or
            // FileName leaves a double space, as in the server-level rows expected below.
            return SqlEngine.AnalysisOperations.Select(o => o.SourceType + " " + o.DatabaseName + " " + o.FileName + " " + o.CurrentValue + " -> " + o.NewValue).ToArray();
        }

        [Fact]
        public void StartAnalysis_ProposesExactlyTheOffTargetSettings()
        {
            // Assert.Equal compares arrays element by element, so the engine must list server,
            // then database, then file settings in exactly this order.
            Assert.Equal(new[]
            {
                "SqlServerConfiguration   5 -> 50",
                "SqlServerConfiguration   0 -> 80",
                "SqlServerConfiguration   2147483647 -> 13312",
                "SqlServerConfiguration   False -> 1",
                "DatabaseConfiguration ERP  FULL -> SIMPLE",
                "DatabaseConfiguration ERP  100 -> 110",
                "DatabaseConfiguration ERP  TORN_PAGE_DETECTION -> CHECKSUM",
                "DatabaseConfiguration ERP  OFF -> ON",
                "DatabaseConfiguration ERP  ON -> OFF",
                "DatabaseFileConfiguration ERP ERP 1000 -> UNLIMITED",
                "DatabaseFileConfiguration ERP ERP 10% -> 80MB",
                "DatabaseFileConfiguration ERP ERP_log 10% -> 10MB",
            }, Analyse(_cs));
        }

        [Fact]
        public void ExecuteAnalysisScripts_ChangesTheServer_SoANewAnalysisProposesNothing()
        {
            Analyse(_cs);

            Assert.True(SqlEngine.ExecuteAnalysisScripts(_cs));

            Assert.All(SqlEngine.AnalysisOperations, o => Assert.Equal("", o.ScriptError));
            Assert.Empty(Analyse(_cs));
        }

        [Fact]
        public void ExecuteAnalysisScripts_StoresAFailingScriptsServerMessage_AndRunsTheOthers()
        {
            Analyse(_cs);
            // Renaming the ERP data file in the model after the analysis makes the two scripts
            // that still target its old name fail, while the log file and all other settings still
            // apply.
            _server.Model.Tables["sys.master_files"].Single(f => (string)f["name"] == "ERP")["name"] = "ERP_data";

            Assert.False(SqlEngine.ExecuteAnalysisScripts(_cs));

            var failed = SqlEngine.AnalysisOperations.Where(o => o.FileName == "ERP").ToList();
            Assert.Equal(2, failed.Count);
            Assert.All(failed, o => Assert.StartsWith("MODIFY FILE failed. File 'ERP' does not exist.", o.ScriptError));
            Assert.All(SqlEngine.AnalysisOperations.Except(failed), o => Assert.Equal("", o.ScriptError));
            // A new analysis proposes only the two file settings again, under the new name, which
            // shows the other ten changes were applied despite the failures.
            Assert.Equal(new[] { "DatabaseFileConfiguration ERP ERP_data 1000 -> UNLIMITED", "DatabaseFileConfiguration ERP ERP_data 10% -> 80MB" }, Analyse(_cs));
        }

        [Fact]
        public void InitContext_WithAWrongPassword_FailsAndLeavesTheEngineUninitialised()
        {
            // 18456 is SQL Server's login-failed error, which InitContext wraps in a plain
            // Exception. StartAnalysis then throws as well, because no context was kept.
            var ex = Assert.Throws<Exception>(() => SqlEngine.InitContext(ConnectionString(_server, "wrong")));

            Assert.Equal("Unable to connect to the SQL Server.", ex.Message);
            Assert.Equal(18456, Assert.IsType<SqlException>(ex.InnerException).Number);
            Assert.Throws<Exception>(() => SqlEngine.StartAnalysis());
        }

        [Fact]
        public void InitContext_OnVersion10_ReadsMemoryInBytesAndTargetsCompatibility100()
        {
            // With major version 10 the engine targets compatibility 100, so ERP's 100 needs no
            // change, while master, at 110 in the model, is proposed down to 100.
            _server.Model.Properties["ProductVersion"] = "10.50.6000.34";

            var proposed = Analyse(_cs);

            Assert.Contains("SqlServerConfiguration   2147483647 -> 13312", proposed);
            Assert.DoesNotContain(proposed, p => p.StartsWith("DatabaseConfiguration ERP  100 ->"));
            Assert.Contains("DatabaseConfiguration master  110 -> 100", proposed);
        }

        [Fact]
        public void InitContext_OnVersion13_ReadsMemoryInKbAndTargetsCompatibility130()
        {
            _server.Model.Properties["ProductVersion"] = "13.0.5026.0";

            Assert.Contains("DatabaseConfiguration ERP  100 -> 130", Analyse(_cs));
        }

        /// <summary>A server on this machine takes its CPU figures from WMI, which Mono does not
        /// implement: the job is followed to that call.</summary>
        [Fact]
        public void InitContext_OnThisMachinesServer_ReachesWmi()
        {
            // A MachineName equal to this computer's sends InitContext down its local path. That
            // path's WMI query throws NotImplementedException, which InitContext wraps in the
            // configuration-read error.
            _server.Model.Properties["MachineName"] = Environment.MachineName;

            var ex = Assert.Throws<Exception>(() => SqlEngine.InitContext(_cs));

            Assert.Equal("Unable to read the SQL Server configuration.", ex.Message);
            Assert.IsType<NotImplementedException>(ex.InnerException);
            Assert.Contains("System.Management.ManagementObjectSearcher.Get", ex.InnerException.StackTrace);
        }
    }
}

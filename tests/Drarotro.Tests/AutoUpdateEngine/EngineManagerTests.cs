/*
 * Drives EngineManager over an EngineFolder. Each test seeds UpdatesList.xml or UpdateIN.xml,
 * calls InitEngine with the folder's configuration and DateTime.MinValue, runs one step and reads
 * the files back. Private steps are reached by reflection through Call. The download test serves a
 * slow package from an HttpListener on a second thread, so it can stop the engine mid-transfer.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Drarotro.AutoUpdate.Core.Communication;
using Drarotro.AutoUpdate.Engine;
using Drarotro.Hesiod.Core.Utils;
using Xunit;
using UpdateStatus = Drarotro.AutoUpdate.Engine.UpdateStatus;

namespace Drarotro.Tests.AutoUpdateEngine
{
    [Collection("AutoUpdateEngine")]
    public class EngineManagerTests
    {
        private static object Call(EngineManager engine, string method, params object[] args)
        {
            // Looks up a non-public instance method by name. GetMethod returns null for an unknown
            // name and throws when several overloads match. An exception from the method itself
            // arrives wrapped in a TargetInvocationException.
            return typeof(EngineManager).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(engine, args);
        }

        [Fact]
        public void InitEngine_UnlocksWorkstationsConvertsReleaseDatesAndReportsIdle()
        {
            using (var folder = new EngineFolder())
            {
                // A release date stored in the pre-2012 day-first form.
                File.WriteAllText(folder.UpdatesListFile,
                    "<UpdatesDataBase xmlns=\"http://tempuri.org/UpdatesDataBase.xsd\"><Updates><ProductID>P1</ProductID><ReleaseID>R1</ReleaseID>" +
                    "<ReleaseDate>25/03/2012 14:30:00</ReleaseDate></Updates></UpdatesDataBase>");
                var config = folder.Config();

                new EngineManager().InitEngine(config, DateTime.MinValue);

                // InitEngine sets the flag in SetupN.ini back to 0.
                Assert.Equal("0", IniFileAccessHelper.IniReadValue(folder.SetupN, "Servidor", "WorkstationsLockedByService"));
                // The date is saved back in the ISO 8601 form, year first.
                Assert.Contains("<ReleaseDate>2012-03-25T14:30:00</ReleaseDate>", File.ReadAllText(folder.UpdatesListFile));
                Status status = new StatusManager(config.Path).GetStatusReport();
                Assert.Equal(AutoUpdateStatus.Idle, status.State);
            }
        }

        [Fact]
        public void ResetUpdateStatus_RestartsInterruptedDownloadAndRetriesInterruptedInstall()
        {
            using (var folder = new EngineFolder())
            {
                var db = new UpdatesDataBase();
                // R1 was mid-download and R2 mid-install when the engine last stopped.
                EngineFolder.AddRelease(db, "R1", UpdateStatus.Downloading, UserChoiceType.Install);
                EngineFolder.AddRelease(db, "R2", UpdateStatus.Deploying, UserChoiceType.Install);
                folder.Save(db);
                var engine = new EngineManager();
                engine.InitEngine(folder.Config(), DateTime.MinValue);

                engine.ResetUpdateStatus();

                // UPD is not installed, so the interrupted install goes back to the deploy queue.
                db = folder.Load();
                // The interrupted download goes back to waiting.
                Assert.Equal((int)UpdateStatus.DownloadWaiting, db.UpdateStatus.FindByProductIDReleaseID("P1", "R1")["Status"]);
                Assert.Equal((int)UpdateStatus.DeployWainting, db.UpdateStatus.FindByProductIDReleaseID("P1", "R2")["Status"]);
            }
        }

        [Fact]
        public void QueryForAprovedUpdates_AppliesRejectionAndApprovalFromUpdateIN()
        {
            using (var folder = new EngineFolder())
            {
                var db = new UpdatesDataBase();
                EngineFolder.AddRelease(db, "R1", UpdateStatus.DownloadWaiting, UserChoiceType.NotChoosed);
                EngineFolder.AddRelease(db, "R2", UpdateStatus.DownloadWaiting, UserChoiceType.NotChoosed);
                folder.Save(db);

                // The console's answer: R1 rejected, R2 approved.
                var answer = new UpdateAuthorization();
                // R1 is answered UserRejected and R2 PreApproved; the other columns only need to
                // fit the typed row.
                foreach (var release in new[] { Tuple.Create("R1", UserChoiceType.UserRejected), Tuple.Create("R2", UserChoiceType.PreApproved) })
                    answer.Updates.AddUpdatesRow("P1", release.Item1, "", ReleaseTypeHelper.Setup, "ERP900", "UPD", "ENG", "10", "0", "1", "1", "1", "",
                        0m, DateTime.Now, "", (int)release.Item2, "", "10.0000.0001", false, "0", "", "", "Application", "", "", 1);
                string updateIN = Path.Combine(folder.Configuration, "UpdateIN.xml");
                answer.WriteXml(updateIN, XmlWriteMode.WriteSchema);
                var engine = new EngineManager();
                engine.InitEngine(folder.Config(), DateTime.MinValue);

                // The engine's own passes (started by its UpdateIN.xml watcher) hold the same lock.
                lock (engine)
                {
                    Call(engine, "QueryForAprovedUpdates");

                    db = folder.Load();
                    DataRow rejected = db.UpdateStatus.FindByProductIDReleaseID("P1", "R1");
                    DataRow approved = db.UpdateStatus.FindByProductIDReleaseID("P1", "R2");
                    // The rejected release becomes UserCancelled, and the approved one stays
                    // DownloadWaiting with its new choice.
                    Assert.Equal((int)UpdateStatus.UserCancelled, rejected["Status"]);
                    Assert.Equal((int)UserChoiceType.UserRejected, rejected["UserChoiceType"]);
                    Assert.Equal((int)UpdateStatus.DownloadWaiting, approved["Status"]);
                    Assert.Equal((int)UserChoiceType.PreApproved, approved["UserChoiceType"]);
                    // Each answer is applied once.
                    Assert.False(File.Exists(updateIN));
                }
            }
        }

        [Fact]
        public void StopEngine_CancelsTheRunningDownload()
        {
            using (var folder = new EngineFolder())
            using (var server = new HttpListener())
            {
                int port = EngineFolder.FreePort();
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // The package server sends 16 KB every 50 ms of a 10 MB package (half a minute).
                var serving = new Thread(() =>
                {
                    try
                    {
                        // The thread serves a single request.
                        var context = server.GetContext();
                        // The length is declared first, so the client expects all 10,000,000
                        // bytes.
                        context.Response.ContentLength64 = 10000000;
                        var chunk = new byte[16384];
                        // 10,000,000 bytes take 611 writes of up to 16,384 bytes, and at 50 ms
                        // each the transfer lasts about 30 s.
                        for (int sent = 0; sent < 10000000; sent += chunk.Length)
                        {
                            // Math.Min trims the last write to 10,000,000 − 610 × 16,384 = 5,760
                            // bytes.
                            context.Response.OutputStream.Write(chunk, 0, Math.Min(chunk.Length, 10000000 - sent));
                            Thread.Sleep(50);
                        }
                        context.Response.Close();
                    }
                    catch (Exception) { }
                });
                // As a background thread, a transfer still running when the test ends does not
                // keep the process alive.
                serving.IsBackground = true;
                serving.Start();

                var db = new UpdatesDataBase();
                // The release is already PreApproved and waiting, so DownloadUpdates picks it up.
                EngineFolder.AddRelease(db, "R1", UpdateStatus.DownloadWaiting, UserChoiceType.PreApproved);
                DataRow packageServer = db.UpdateServers.NewRow();
                packageServer["ProductID"] = "P1";
                packageServer["ReleaseID"] = "R1";
                packageServer["ServerID"] = "S1";
                packageServer["Order"] = 0;
                // Both addresses point at the local listener on the chosen port.
                packageServer["PackageURL"] = "http://127.0.0.1:" + port + "/UPD.zip";
                packageServer["PackageNotes"] = "http://127.0.0.1:" + port + "/UPD.txt";
                db.UpdateServers.Rows.Add(packageServer);
                folder.Save(db);
                var engine = new EngineManager();
                engine.InitEngine(folder.Config(), DateTime.MinValue);
                typeof(EngineManager).GetField("mClientUpdated", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(engine, true);

                // DownloadUpdates runs on its own thread with false as its one argument, so
                // StopEngine can be called from this thread while it works.
                var downloading = new Thread(() => Call(engine, "DownloadUpdates", false));
                downloading.Start();
                // The package path is built from the release row's family, line, application,
                // version and release id.
                string package = Path.Combine(folder.Root, "Downloads", "ERP900", "ENG", "UPD", "10.0.1", "R1", "UPD.zip");
                // Polls up to 200 × 50 ms = 10 s until the first bytes reach the file, so the stop
                // lands mid-transfer.
                for (int i = 0; i < 200 && !(File.Exists(package) && new FileInfo(package).Length > 0); i++)
                    Thread.Sleep(50);

                engine.StopEngine();

                // The download thread must finish within 20 s, well before the roughly 30 s
                // transfer would end.
                Assert.True(downloading.Join(20000));
                // A file shorter than the full package shows the transfer was cut off.
                Assert.True(new FileInfo(package).Length < 10000000);
                // Fetched again on the next pass.
                Assert.Equal((int)UpdateStatus.DownloadTimeOut, folder.Load().UpdateStatus.FindByProductIDReleaseID("P1", "R1")["Status"]);
            }
        }
    }
}

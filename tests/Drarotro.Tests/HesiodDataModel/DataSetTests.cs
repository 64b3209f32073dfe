/*
 * Round-trips typed DataSets through XML and checks that values, column types and typed row
 * classes survive. FamiliesList goes through WriteXml and ReadXml on a temp file. UpdateList goes
 * through XmlSerializer and then XmlLoader. A DownloadErrorRequest travels as a serialized string
 * inside a RequestHandler envelope, so reading it takes two deserializations.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Drarotro.Hesiod.DataModel;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Drarotro.Hesiod.DataModel.Xml;
using Xunit;

namespace Drarotro.Tests.HesiodDataModel
{
    public class DataSetTests
    {
        [Fact]
        public void FamiliesList_WrittenAndReadBack_KeepsRowsAndColumnTypes()
        {
            FamiliesList list = new FamiliesList();
            // Untyped Rows.Add takes the values in column order.
            list.Families.Rows.Add("AWS300", "LE", "Service", "Standard");
            list.FamilyPhases.Rows.Add("AWS300", "LE", 3, true);
            list.ApplicationDependencies.Rows.Add("AWS300", "AUP", "AWS100", "AWS");
            // The generated Add…Row method takes typed arguments, here a string GUID and a bool.
            list.ProductParameters.AddProductParametersRow(Guid.NewGuid().ToString(), "SERVER_SHARE", "AWS300", "LE", "", "", @"\\srv\share", "Share", "", "", true, 99, "");
            list.ParameterScope.AddParameterScopeRow("SERVER_SHARE", "AWS300", "LE", "", "Rede");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                list.WriteXml(file);
                FamiliesList read = new FamiliesList();
                read.ReadXml(file);

                // Single fails if the filter matches no row or more than one.
                DataRow p = read.ProductParameters.Select("Family = 'AWS300' AND Line = 'LE' AND ParameterID = 'SERVER_SHARE'").Single();
                // The cast to bool succeeds only if the column came back typed as bool, not as
                // text.
                Assert.True((bool)p["VisibleInInterface"]);
                Assert.Equal(@"\\srv\share", p["SelectedValue"]);
                Assert.True((bool)read.FamilyPhases.Select("Family = 'AWS300' AND Line = 'LE' AND PhaseMinor = '3'").Single()["AllowFirstInstallation"]);
                Assert.Equal("Rede", read.ParameterScope.Single()["InstallationType"]);
                // Rows found by Select are still instances of the generated typed row class.
                Assert.IsType<FamiliesList.ApplicationDependenciesRow>(read.ApplicationDependencies.Select("Family = 'AWS300' AND Application = 'AUP'").Single());
                Assert.Equal("Standard", read.Families[0]["LineDescription"]);
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void UpdateList_SerializedAndLoaded_KeepsTypedRows()
        {
            UpdateList list = new UpdateList();
            // Every value is a string, including the install order and the Cancelled flag.
            list.Updates.Rows.Add("P1", "R1", "Update", "T1", "AWS100", "AWS", "LE", "3", "1", "7", "Setup", "abc", "Service", "2", "false", "");
            list.Updates.Rows.Add("P2", "R2", "Update", "T1", "AWS100", "AUP", "LE", "3", "1", "2", "Setup", "def", "Client", "1", "true", "withdrawn");
            list.UpdateServers.Rows.Add("R1", "S1", "http://127.0.0.1/p1.zip", "http://127.0.0.1/p1.txt");
            list.UpdateDependencies.Rows.Add("P1", "R1", "P2");
            StringWriter xml = new StringWriter();
            new XmlSerializer(typeof(UpdateList)).Serialize(xml, list);

            UpdateList read = XmlLoader<UpdateList>.DeserializeXml(xml.ToString());

            // InstallOrder is text, so it is parsed before sorting; P2 has order 1 and comes
            // before P1 with order 2.
            Assert.Equal(new[] { "P2", "P1" }, read.Updates.AsEnumerable().OrderBy(u => int.Parse(u.InstallOrder)).Select(u => u.ProductID));
            // Cancelled is compared ignoring case; only P2 has "true".
            UpdateList.UpdatesRow cancelled = read.Updates.Single(u => u.Cancelled.Equals("true", StringComparison.OrdinalIgnoreCase));
            read.Updates.RemoveUpdatesRow(cancelled);
            Assert.Equal(1, read.Updates.Count);
            // The cast is needed because Select returns plain DataRow[].
            UpdateList.UpdateServersRow server = (UpdateList.UpdateServersRow)read.UpdateServers.Select("ReleaseID = 'R1'").Single();
            Assert.Equal("http://127.0.0.1/p1.zip", server.PackageURL);
            Assert.Equal("P2", read.UpdateDependencies[0].DepProductID);
        }

        [Fact]
        public void Request_InItsEnvelope_IsReadBackByXmlLoader()
        {
            ErrorList errors = new ErrorList();
            errors.Error.AddErrorRow("IOException", "mscorlib", "disk full", "stack");
            DownloadErrorRequest request = new DownloadErrorRequest("3.1.0", new List<string> { "L1", "L2" }, "D1", errors);

            // The request is serialized to a string first, which becomes the envelope's Request;
            // MakeXmlRequest then serializes the whole envelope.
            string message = new RequestHandler(RequestType.DownloadError, "2070", request.Serialize(), "3.0.0").MakeXmlRequest();

            RequestHandler envelope = XmlLoader<RequestHandler>.DeserializeXml(message);
            Assert.Equal(RequestType.DownloadError, envelope.RequestType);
            Assert.Equal("2070", envelope.Culture);
            Assert.Equal("3.0.0", envelope.ContractVersion);
            // The inner request is read from the envelope's Request string with a second
            // deserialization.
            DownloadErrorRequest read = XmlLoader<DownloadErrorRequest>.DeserializeXml(envelope.Request);
            Assert.Equal("3.1.0", read.ClientVersion);
            Assert.Equal(new[] { "L1", "L2" }, read.LicenseIDs);
            Assert.Equal("D1", read.DownloadID);
            // Error rows are read back by column name.
            Assert.Equal("disk full", read.Errors.Error[0]["Message"]);
        }
    }
}

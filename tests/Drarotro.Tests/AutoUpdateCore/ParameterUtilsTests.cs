/*
 * Checks that ParameterUtils fills a WinForms Panel from a FamiliesList with a label and an input
 * for each parameter, names each control by a type prefix plus the parameter id, and enables
 * controls by install type. A ServerMachine supplies the registry and the root that
 * %ProductInstallDir% expands to. The class joins the AutoUpdateCore collection, so it never runs
 * alongside tests using the same keys.
 */
using System.IO;
using System.Windows.Forms;
using Drarotro.AutoUpdate.Core.Configuration;
using Drarotro.Hesiod.DataModel.Communication.Specific;
using Xunit;

namespace Drarotro.Tests.AutoUpdateCore
{
    [Collection("AutoUpdateCore")]
    public class ParameterUtilsTests
    {
        [Fact]
        public void DrawParameters_BuildsThePanelFromTheFamiliesList_AndAppliesTheInstallTypeScope()
        {
            using (var m = new ServerMachine())
            {
                // A family not installed on this server, so its parameters can be changed.
                var families = new FamiliesList();
                families.Families.Rows.Add("ERP300", "XRP", "ERP 300", "Executive");
                // INST_TYPE defaults to Local and has two listed values, so the combo box gets two
                // items with index 0 selected.
                families.ProductParameters.AddProductParametersRow("1", "INST_TYPE", "ERP300", "XRP", "APP", "", "Local", "Installation type", "", "", true, 1, "");
                // The default expands %ProductInstallDir% to Root, the platform's
                // ProductInstallDir value, which gives Root\ERP300.
                families.ProductParameters.AddProductParametersRow("2", "TAG_PATH", "ERP300", "XRP", "APP", @"%ProductInstallDir%\ERP300", "", "Folder", "", "", true, 2, "");
                families.ProductParameterValues.Rows.Add("INST_TYPE", "ERP300", "XRP", "APP", "Local", "Local");
                families.ProductParameterValues.Rows.Add("INST_TYPE", "ERP300", "XRP", "APP", "Rede", "Network");

                using (var panel = new Panel())
                {
                    var parameters = new ParameterUtils { ControlContainer = panel, FamiliesList = families, SelectedFamily = "ERP300", SelectedLine = "XRP" };

                    parameters.DrawParameters();

                    var installType = (ComboBox)panel.Controls["cmbINST_TYPE"];
                    Assert.Equal(2, installType.Items.Count);
                    Assert.Equal(0, installType.SelectedIndex);
                    Assert.Equal(m.Root + @"\ERP300", panel.Controls["txtTAG_PATH"].Text);
                    Assert.Equal("Installation type:", panel.Controls["lblINST_TYPE"].Text);
                    // INST_TYPE and TAG_PATH bring the server share, which only a network install
                    // can set.
                    Assert.True(panel.Controls.ContainsKey("txtSERVER_SHARE"));
                    Assert.False(panel.Controls["txtSERVER_SHARE"].Enabled);
                    Assert.True(panel.Controls["txtTAG_PATH"].Enabled);
                    // The flag is false again once drawing has finished.
                    Assert.False(parameters.ParametersLoading);
                }
            }
        }
    }
}

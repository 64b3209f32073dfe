using System.Linq;
using System.Windows.Forms;
using Drarotro.SqlRepair.Wizard;
using Xunit;

namespace Drarotro.Tests.SqlRepairWizard
{
    /// <summary>
    /// The wizard and its steps share static state (Wizard.SelectedInstance, the engine's lists),
    /// so these tests run in the engine tests' collection, never beside them.
    /// </summary>
    [Collection("SqlEngine")]
    public class WizardTests
    {
        [Fact]
        public void Wizard_OpensOnWelcome_AndNextReachesInstanceSelection()
        {
            using (var wizard = new Wizard())
            {
                wizard.Show();
                Control content = wizard.Controls["pnlContent"];
                Assert.IsType<SqlRepairWelcomeStep>(content.Controls[0]);
                Assert.False(wizard.Controls["btnPrevious"].Enabled);

                ((Button)wizard.Controls["btnNext"]).PerformClick();

                Assert.IsType<InstanceSelectStep>(content.Controls[0]);
                Assert.Equal("Analyse >", wizard.Controls["btnNext"].Text);
            }
        }

        [Fact]
        public void InstanceSelection_WithNoInstance_KeepsNextBlocked()
        {
            using (var wizard = new Wizard())
            {
                wizard.Show();
                var next = (Button)wizard.Controls["btnNext"];
                next.PerformClick();
                Control step = wizard.Controls["pnlContent"].Controls[0];
                // The instance lookup runs through Drarotro.Cloud.Security's hidden strings, which this source lacks.
                Assert.Contains(step.Controls.OfType<Label>(), l => l.Text == "No DRAROTRO ERP instance was found on this computer.");

                // Next warns in a message box; the timer closes it from inside its modal loop.
                string warned = null;
                var timer = new Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != wizard && f.Modal);
                    if (box == null) return;
                    timer.Stop();
                    warned = box.Text;
                    box.Close();
                };
                timer.Start();
                next.PerformClick();
                timer.Dispose();

                Assert.Equal("DRAROTRO SQL Server Repair Wizard", warned);
                Assert.Same(step, wizard.Controls["pnlContent"].Controls[0]);
            }
        }
    }
}

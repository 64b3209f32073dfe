using System;
using System.Drawing;
using System.Windows.Forms;
using Drarotro.SqlRepair.Engine;

namespace Drarotro.SqlRepair.Wizard
{
    /// <summary>
    /// Step 2: lists the ERP instances found on this computer; the chosen one's index goes to
    /// Wizard.SelectedInstance, which steps 3 and 5 read.
    /// </summary>
    public class InstanceSelectStep : UserControl, IStep
    {
        private readonly ListBox lstInstances = new ListBox { Location = new Point(24, 70), Size = new Size(552, 200) };
        private readonly Label lblMessage = new Label { Location = new Point(24, 280), Size = new Size(552, 40) };

        public InstanceSelectStep()
        {
            Size = new Size(600, 364);
            lstInstances.SelectedIndexChanged += (s, e) => Wizard.SelectedInstance = lstInstances.SelectedIndex;
            Controls.Add(lstInstances);
            Controls.Add(lblMessage);
            Controls.Add(StepHeader.Create("Instance selection", "Choose the ERP instance whose SQL Server is to be analysed."));
        }

        public bool Ready { get { return Wizard.SelectedInstance >= 0; } }

        public string NotReadyMessage { get { return Properties.Resources.RES_ChooseInstance; } }

        public bool IsShowed { get { return true; } }

        /// <summary>
        /// Looks the instances up again on every visit; a failed lookup lists none.
        /// </summary>
        public void Initialize()
        {
            Wizard.SelectedInstance = -1;
            lstInstances.Items.Clear();
            try
            {
                PlatformEngine.LoadErpInstances();
                lstInstances.Items.AddRange(PlatformEngine.ErpInstances.ToArray());
            }
            catch (Exception)
            {
            }
            lblMessage.Text = lstInstances.Items.Count == 0 ? Properties.Resources.RES_NoInstances : string.Empty;
        }
    }
}

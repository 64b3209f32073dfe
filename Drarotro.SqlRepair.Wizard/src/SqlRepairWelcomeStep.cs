/*
 * Lays out both the welcome step and the finish step. The public constructor supplies the welcome
 * text; the protected one takes any body text. The step keeps no state and is always ready.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Drarotro.SqlRepair.Wizard
{
    /// <summary>
    /// Step 1: the application's name and what the wizard does, beside the lateral image.
    /// </summary>
    public class SqlRepairWelcomeStep : UserControl, IStep
    {
        public SqlRepairWelcomeStep()
            : this("This wizard analyses the SQL Server of a DRAROTRO ERP instance: the server's settings, its databases and their files. "
                 + "It lists what differs from the recommended configuration and applies the changes you choose.\n\nClick Next to continue.")
        {
        }

        /// <summary>
        /// SQLServerConfigFinishStep passes its closing text here, so it gets the same title, image
        /// and placement.
        /// </summary>
        protected SqlRepairWelcomeStep(string text)
        {
            Size = new Size(600, 364);
            BackColor = Color.White;
            Controls.Add(new Label { Location = new Point(184, 64), Size = new Size(396, 200), Text = text });
            Controls.Add(new Label { Location = new Point(184, 24), Size = new Size(396, 28), Font = new Font(Font.FontFamily, 12, FontStyle.Bold), Text = Properties.Resources.RES_ApplicationName });
            // Docked left, the image fills the left 164 pixels; the labels start at x = 184, which
            // leaves a 20-pixel margin.
            Controls.Add(new PictureBox { Dock = DockStyle.Left, Width = 164, Image = Properties.Resources.lateral });
        }

        public bool Ready { get { return true; } }

        public string NotReadyMessage { get { return string.Empty; } }

        public bool IsShowed { get { return true; } }

        /// <summary>
        /// Nothing to prepare, since the page depends on no earlier step.
        /// </summary>
        public void Initialize()
        {
        }
    }
}

using System.Drawing;
using System.Windows.Forms;

namespace Drarotro.SqlRepair.Wizard
{
    /// <summary>
    /// The band at the top of the steps built in code (2, 3, 5 and 6), laid out as the report
    /// step's header: the topo image behind a title and a description.
    /// </summary>
    internal static class StepHeader
    {
        internal static Panel Create(string title, string description)
        {
            var panel = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = Color.FromArgb(181, 220, 238), BackgroundImage = Properties.Resources.topo };
            panel.Controls.Add(new Label { Location = new Point(12, 8), Size = new Size(560, 16), BackColor = Color.Transparent, Font = new Font(panel.Font, FontStyle.Bold), Text = title });
            panel.Controls.Add(new Label { Location = new Point(24, 26), Size = new Size(560, 16), BackColor = Color.Transparent, Text = description });
            return panel;
        }
    }
}

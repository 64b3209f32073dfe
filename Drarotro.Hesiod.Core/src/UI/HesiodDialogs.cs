/*
 * Shows modal Windows Forms message boxes with only an OK button and an error or information icon;
 * each call blocks until the box is closed.
 */
using System.Windows.Forms;

namespace Drarotro.Hesiod.UI
{
    public static class HesiodDialogs
    {
        public static void ErrorDialog(string title, string message)
        {
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void InfoDialogDetail(string title, string detail)
        {
            MessageBox.Show(detail, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}

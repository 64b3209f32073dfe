/*
 * Starts the wizard on an STA thread. It enables visual styles, refreshes both thread cultures
 * from the current system settings, then runs the Wizard form's message loop until the form
 * closes.
 */
using System;
using System.Windows.Forms;

namespace Drarotro.SqlRepair.Wizard
{
    public static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        internal static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            System.Threading.Thread.CurrentThread.CurrentCulture.ClearCachedData();
            System.Threading.Thread.CurrentThread.CurrentUICulture.ClearCachedData();

            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CurrentCulture;
            // The UI culture is given the formatting culture, so localized resources follow the
            // regional format setting rather than the display language.
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CurrentCulture;

            Application.Run(new Wizard());           
        }
    }
}

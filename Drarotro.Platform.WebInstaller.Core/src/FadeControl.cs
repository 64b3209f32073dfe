using System.Windows.Forms;

namespace Drarotro.Platform.WebInstaller.Core
{
    /// <summary>
    /// The UserControl the wizard steps are built on (BaseWizardStep). Its fading in and out is
    /// not in this source and nothing here calls it.
    /// </summary>
    public class FadeControl : UserControl
    {
    }
}

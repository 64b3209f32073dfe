/*
 * Holds display text for one installed application: state, description, formatted date and
 * version.
 */
namespace Drarotro.AutoUpdate.Core
{
    public class InstallItem
    {
        public string InstallStateDescription { get; set; }

        public string ApplicationDescription { get; set; }

        public string FormattedDate { get; set; }

        public string Version { get; set; }
    }
}

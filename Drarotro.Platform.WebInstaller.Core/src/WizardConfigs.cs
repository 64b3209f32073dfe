namespace Drarotro.Platform.WebInstaller.Core
{
    // The wizard's configuration objects, which the installer program (not part of this source)
    // reads and hands to the steps through Step and IWizardStep. No member of them is used here.

    /// <summary>
    /// The sequence of steps the wizard runs.
    /// </summary>
    public class StepsConfig
    {
    }

    /// <summary>
    /// The wizard's branding.
    /// </summary>
    public class BrandingConfig
    {
    }

    /// <summary>
    /// The texts and images the wizard loads at run time.
    /// </summary>
    public class DynamicResourcesConfig
    {
    }

    /// <summary>
    /// A previous version of a product (IProductOperations.ProductPreviousVersions).
    /// </summary>
    public class ProductVersion
    {
    }
}

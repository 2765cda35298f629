using System.ComponentModel;

namespace Lorvitor.Licensing.Attributes
{
    /// <summary>
    /// Represents a research variant license in which applications are running on a worker node
    /// </summary>
    [LicenseProvider(typeof(BasicLicenseProvider))]
    [ClassLicensing("f4d10488-0c99-481b-9a9b-3521a44160e4", LicenseOption.ResearchVariant)]
    public class ResearchVariantLicense
    {
        /// <summary>
        /// Gets a value whether this applications has a validated research license
        /// </summary>
        public static bool IsValid
        {
            get
            {
                try
                {
                    // A license failure is reported as false, while other exceptions still
                    // propagate to the caller.
                    return LicenseReader.Validates(typeof(ResearchVariantLicense));
                }
                catch (LicenseException)
                {
                    return false;
                }
            }
        }
    }
}

// Stand-in for the outside licence service: no licence server can be had, so every option is
// refused.
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Licensing
{
    public class LicenseManager : ILicenseManager
    {
        public bool IsLicensed(LicensingOption option)
        {
            return false;
        }
    }
}

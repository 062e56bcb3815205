// Stand-in for the maker's licensing library (Seldelio.ZENDAVIK.Tools.Licensing and the LicenceProvider of
// Seldelio.ZENDAVIK.DeveloperTools.Base), which can't be had. It stands for a licence server that can't be
// reached: no licence is ever loaded, and every feature check is refused.

namespace Seldelio.ZENDAVIK.Tools.Licensing
{
    public class CommonLicense
    {
        public class Feature
        {
            public enum PrivilegeLevel
            {
                None,
                Free
            }
        }
    }
}

namespace Seldelio.ZENDAVIK.DeveloperTools.Base
{
    using Seldelio.ZENDAVIK.Tools.Licensing;

    public class LicenceProvider
    {
        public enum Features
        {
            BasicFunctionality
        }

        /// <summary>
        /// Loads the licence; the licence server can't be reached, so none is loaded.
        /// </summary>
        public void LoadLicense()
        { }

        /// <summary>
        /// Checks the privilege granted for a feature; without a licence it is always refused.
        /// </summary>
        public CommonLicense.Feature.PrivilegeLevel CheckFeature(Features feature)
        {
            return CommonLicense.Feature.PrivilegeLevel.None;
        }
    }
}

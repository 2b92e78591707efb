using System.Collections.Generic;

namespace VelvoBex.Desktop.Locations.Providers
{
    /// <summary>
    /// Box: its sync folder from the default folder in the user profile.
    /// </summary>
    public partial class BoxProviderLoader
    {
        public override int ProviderId => 3;

        protected override string Name => "Box";

        public override string Scheme => "box";

        protected override string ConfigIdentifier => Name;

        public override bool SupportsMultipleLocations => false;

        public override bool SyncStatusEnabled => false;

        public override List<string> GetPath()
        {
            return GetUserProfileFolder("Box");
        }
    }
}

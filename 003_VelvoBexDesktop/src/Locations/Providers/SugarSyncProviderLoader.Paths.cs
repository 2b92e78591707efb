using System.Collections.Generic;

namespace VelvoBex.Desktop.Locations.Providers
{
    /// <summary>
    /// SugarSync: its sync folder from the default folder in the user profile.
    /// </summary>
    public partial class SugarSyncProviderLoader
    {
        public override int ProviderId => 5;

        protected override string Name => "SugarSync";

        public override string Scheme => "sugarsync";

        protected override string ConfigIdentifier => Name;

        public override bool SupportsMultipleLocations => false;

        public override bool SyncStatusEnabled => false;

        public override List<string> GetPath()
        {
            return GetUserProfileFolder("SugarSync");
        }
    }
}

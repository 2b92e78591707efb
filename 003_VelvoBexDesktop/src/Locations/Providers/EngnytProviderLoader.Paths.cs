using System.Collections.Generic;

namespace VelvoBex.Desktop.Locations.Providers
{
    /// <summary>
    /// Egnyte: its sync folder from the default folder in the user profile.
    /// </summary>
    public partial class EngnytProviderLoader
    {
        public override int ProviderId => 6;

        protected override string Name => "Egnyte";

        public override string Scheme => "egnyte";

        protected override string ConfigIdentifier => Name;

        public override bool SupportsMultipleLocations => false;

        public override bool SyncStatusEnabled => false;

        public override List<string> GetPath()
        {
            return GetUserProfileFolder("Egnyte");
        }
    }
}

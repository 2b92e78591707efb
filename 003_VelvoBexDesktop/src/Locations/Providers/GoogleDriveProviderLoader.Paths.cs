using System.Collections.Generic;

namespace VelvoBex.Desktop.Locations.Providers
{
    /// <summary>
    /// Google Drive: its sync folder from the default folder in the user profile.
    /// </summary>
    public partial class GoogleDriveProviderLoader
    {
        public override int ProviderId => 2;

        protected override string Name => "Google Drive";

        public override string Scheme => "googledrive";

        protected override string ConfigIdentifier => Name;

        public override bool SupportsMultipleLocations => false;

        public override bool SyncStatusEnabled => false;

        public override List<string> GetPath()
        {
            return GetUserProfileFolder("Google Drive");
        }
    }
}

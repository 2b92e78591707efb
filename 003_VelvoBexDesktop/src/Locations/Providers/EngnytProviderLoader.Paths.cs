using System;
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
            var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Egnyte");
            return System.IO.Directory.Exists(path) ? new List<string> { path } : null;
        }
    }
}

/*
 * Finds OneDrive for Business folders by reading the account subkeys under NextGenPath in the
 * current user's registry hive. Only subkeys named Business followed by digits are kept, and each
 * folder that TryGetUserFolder yields for them is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using VelvoBex.Core.Utils;

namespace VelvoBex.Desktop.Locations.Providers
{
    /// <summary>
    /// OneDrive for Business: the user folders of the client's Business accounts in the registry.
    /// </summary>
    public partial class OneDriveForBusinessProviderLoader
    {
        public override int ProviderId => 4;

        protected override string Name => "OneDrive for Business";

        public override string Scheme => "";

        protected override string ConfigIdentifier => Name;

        public override bool SupportsMultipleLocations => true;

        public override bool SyncStatusEnabled => true;

        /// <summary>
        /// A new Regex is built on each read, so the Where lambda below builds one per subkey.
        /// </summary>
        protected override Regex AccountSubkeyRegex => new Regex(@"^Business\d+$");

        public override List<string> GetPath()
        {
            try
            {
                using (var accounts = Registry.CurrentUser.OpenSubKey(NextGenPath))
                {
                    var paths = new List<string>();
                    // A missing key leaves accounts null and the loop runs over nothing.
                    // "Business1" matches, while "Personal" does not.
                    foreach (var subKey in accounts?.GetSubKeyNames().Where(o => AccountSubkeyRegex.IsMatch(o)) ?? Enumerable.Empty<string>())
                    {
                        if (TryGetUserFolder(accounts, subKey, out var path))
                        {
                            paths.Add(path);
                        }
                    }
                    // Gives null rather than an empty list when no folder is found or the registry
                    // read throws, so callers must check for null.
                    return paths.Count > 0 ? paths : null;
                }
            }
            catch (Exception e)
            {
                LogOutHelper.ClientLog.Warn(e);
                return null;
            }
        }
    }
}

/*
 * Holds the DesktopLocation list kept under this Id. Reset assigns a new empty list instead of
 * clearing the old one, so code still holding the old list keeps its locations.
 */
using System.Collections.Generic;
using VelvoBex.Core.Setting;

namespace VelvoBex.Desktop.Locations
{
    /// <summary>
    /// The stored locations, saved under the Id "DesktopLocationSettings".
    /// </summary>
    public class DesktopLocationSettings : ISettings, IResettable
    {
        public string Id => "DesktopLocationSettings";

        public List<DesktopLocation> StoredDesktopLocations { get; set; } = new List<DesktopLocation>();

        public void Reset()
        {
            StoredDesktopLocations = new List<DesktopLocation>();
        }
    }
}

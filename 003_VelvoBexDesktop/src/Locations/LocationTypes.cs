namespace VelvoBex.Desktop.Locations
{
    public enum LocationChangedVerb
    {
        Added,
        Removed,
        Enabled,
        Disabled
    }

    /// <summary>
    /// The kind of drive that the volume is mounted as.
    /// </summary>
    public enum CombinedDriveType
    {
        Fixed,
        Network,
        Removable
    }
}

namespace VelvoBex.Desktop.Locations.Providers
{
    public partial class GoogleDriveProviderLoader : AbstractSQLiteProviderLoader
    {
    }
}

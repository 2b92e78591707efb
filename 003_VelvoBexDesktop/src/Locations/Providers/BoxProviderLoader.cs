namespace VelvoBex.Desktop.Locations.Providers
{
    public partial class BoxProviderLoader : AbstractSQLiteProviderLoader
    {
    }
}

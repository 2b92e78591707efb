namespace VelvoBex.Desktop.Locations.Providers
{
    public partial class DropboxProviderLoader : AbstractProviderLoader
    {
    }
}

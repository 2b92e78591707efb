namespace VelvoBex.Desktop.Locations.Providers
{
    public partial class SugarSyncProviderLoader : AbstractProviderLoader
    {
    }
}

namespace VelvoBex.Desktop.Locations.Providers
{
    public partial class EngnytProviderLoader : AbstractProviderLoader
    {
    }
}

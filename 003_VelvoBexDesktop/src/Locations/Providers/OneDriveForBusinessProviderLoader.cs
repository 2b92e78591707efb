namespace VelvoBex.Desktop.Locations.Providers
{
    public partial class OneDriveForBusinessProviderLoader : AbstractOneDriveProviderLoader
    {
    }
}

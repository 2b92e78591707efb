/*
 * Adds no members to AbstractProviderLoader; it only groups the loaders deriving from it.
 */
using VelvoBex.Desktop.IO;
using Alphaleonis.Win32.Filesystem;

namespace VelvoBex.Desktop.Locations.Providers
{
    public abstract class AbstractSQLiteProviderLoader : AbstractProviderLoader
    {
    }
}

/*
 * Deletes a link named EvvoLin next to the user's Favorites folder, logging any failure instead of
 * throwing it.
 */
using System;
using System.IO;
using File = System.IO.File;
using Path = System.IO.Path;

namespace VelvoBex.Core.Utils
{
	public class FavoriteUtils
	{
		public static void AddWindowsExplorerFavorite(string drivePath)
		{
		}

		public static void RemoveWindowsExplorerFavorite()
		{
			try
			{
				string linkPath = GenerateLinkPath();

				if (File.Exists(linkPath))
				{
					File.Delete(linkPath);
				}
			}
			catch (Exception ex)
			{
				LogOutHelper.ClientLog.Error(ex);
			}
		}

		private static string GenerateLinkPath()
		{
			// GetDirectoryName takes the parent of Favorites, so the link sits beside that folder
			// rather than inside it.
			string favoritesPath = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.Favorites));

			return Path.Combine(favoritesPath, "EvvoLin");
		}
	}
}

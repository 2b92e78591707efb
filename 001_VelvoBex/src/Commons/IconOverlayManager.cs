/*
 * Writes the database file that the Explorer overlay plug-in reads. The file is rewritten whenever
 * a desktop location changes. Init takes a session's CoreSetting, subscribes to location changes
 * and writes the file. UnInit unsubscribes and deletes the file. The file's path depends on the
 * current setting, so Init must come before any write.
 */
using System.IO;
using System.Linq;
using VelvoBex.Core.Setting;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Locations;

namespace VelvoBex.Commons
{
    /// <summary>
    /// Keeps IstCryptoFolders.db, which the Explorer overlay plug-in reads: the drive letter, then
    /// one "Name=...;;Path=...;;Enabled=1|0" line per location.
    /// </summary>
    public class IconOverlayManager
    {
        public const string DbFileName = "IstCryptoFolders.db";

        public static IconOverlayManager Current { get; } = new IconOverlayManager();

        private CoreSetting coreSetting;

        public string DbFilePath => Path.Combine(coreSetting.VolumeSettings.SpecailFolderPath, DbFileName);

        public void Init(CoreSetting setting)
        {
            // Clears a previous session first, so a second Init neither subscribes twice nor
            // leaves the old file behind.
            UnInit();
            coreSetting = setting;
            DesktopLocationManager.Instance.LocationChanged += Instance_LocationChanged;
            Write();
        }

        public void UnInit()
        {
            if (coreSetting == null) return;
            DesktopLocationManager.Instance.LocationChanged -= Instance_LocationChanged;
            // Must run before coreSetting is cleared, because DbFilePath reads coreSetting.
            File.Delete(DbFilePath);
            coreSetting = null;
        }

        private void Instance_LocationChanged(object sender, LocationChangedEventArgs e)
        {
            Write();
        }

        private void Write()
        {
            // Line one is the drive letter, followed by one line per stored location. For example,
            // an enabled folder gives Name=Docs;;Path=C:\Docs;;Enabled=1.
            var lines = new[] { coreSetting.VolumeSettings.DriveLetter }.Concat(
                DesktopLocationManager.Instance.StoredDesktopLocations.Select(o =>
                    $"Name={o.FolderName};;Path={o.Path};;Enabled={(o.Enabled ? 1 : 0)}"));
            File.WriteAllLines(DbFilePath, lines);
            LogOutHelper.ClientLog.Info("写入 " + DbFilePath);
        }
    }
}

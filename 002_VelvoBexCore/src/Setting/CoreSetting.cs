using System;

namespace VelvoBex.Core.Setting
{
    /// <summary>
    /// The settings of one signed-in session; Reset runs at sign-out and tells the listeners.
    /// </summary>
    public class CoreSetting
    {
        public VolumeSettings VolumeSettings { get; set; }

        public event EventHandler<SettingsResetEventArgs> Resetted;

        public void Reset()
        {
            VolumeSettings.Reset();
            Resetted?.Invoke(this, new SettingsResetEventArgs(ResetType.Reset));
        }
    }
}

/*
 * Event data carrying the ResetType value passed to its constructor.
 */
using System;

namespace VelvoBex.Core.Setting
{
    public class SettingsResetEventArgs : EventArgs
    {
        public SettingsResetEventArgs(ResetType type)
        {
            Type = type;
        }

        /// <summary>
        /// Readonly field, set once and fixed after construction.
        /// </summary>
        public readonly ResetType Type;
    }
}

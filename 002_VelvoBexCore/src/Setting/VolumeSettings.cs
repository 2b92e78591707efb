/*
 * Holds per-volume display, mount and filtering options that SettingsStorage saves and loads as
 * JSON. Properties with JsonProperty are stored under the given key names, the rest under their C#
 * names.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VelvoBex.Core.Setting
{
    public class VolumeSettings : ISettings, IResettable
    {
        private bool _isShowEncFileOnly;

        /// <summary>
        /// Id has only a getter, so it is fixed; SettingsStorage uses it as the file name.
        /// </summary>
        public string Id
        {
            get
            {
                return "VolumeSettings";
            }
        }

        public bool EnableRecycleBin { get; set; }
        public string DriverIconPath { get; set; }
        [JsonProperty("label")]
        public string Label { get; set; }
        [JsonProperty("introductionCopied")]
        public bool IntroductionCopied { get; set; }
        [JsonProperty("dontConfirmPlaintextOperation")]
        public bool DontConfirmPlaintextOperation { get; set; }
        [JsonProperty("revertModificationDateOnPermissionChange")]
        public bool RevertModificationDateOnPermissionChange { get; set; }
        [JsonProperty("didVerifyFileFormatForHighPerformanceMode")]
        public bool DidVerifyFileFormatForHighPerformanceMode { get; set; }
        /// <summary>
        /// JsonIgnore keeps this out of the file, so after every load it is false until code sets
        /// it.
        /// </summary>
        [JsonIgnore]
        public bool IsHighPerformanceModeEnabled { get; set; }
        [JsonProperty("driveLetter")]
        public string DriveLetter { get; set; }
        [JsonProperty("hideDots")]
        public bool HideDotFilesAndFolders { get; set; }
        [JsonProperty("hideUndecryptableFilenames")]
        public bool HideFilesAndFoldersWithUndecryptableNames { get; set; }
        [JsonProperty("blockSize")]
        public int BlockSize { get; set; }
        [JsonProperty("mountAsFixed")]
        public bool MountAsFixedEnabled { get; set; }
        [JsonProperty("mountForAll")]
        public bool MountForAllUsersEnabled { get; set; }
        [JsonProperty("longPaths")]
        public bool LongPathsEnabled { get; set; }
        [JsonProperty("mountInMountmanager")]
        public bool MountInMountManagerEnabled { get; set; }

        public string SpecailFolderPath { get; set; }
        /// <summary>
        /// These lists are null on a new instance until Reset or a loaded file fills them.
        /// </summary>
        public List<string> DeniedProcessList { get; set; }
        public List<string> DeniedFileExtensionList { get; set; }
        [JsonProperty("isShowEncFileOnly")]
        public bool IsShowEncFileOnly { get; set; }
        [JsonProperty("IsEncFileName")]
        public bool IsEncFileName { get; set; }

        public void Reset()
        {
            // Reset only replaces the two deny lists with empty ones; every other option keeps its
            // value.
            DeniedProcessList = new List<string>();
            DeniedFileExtensionList = new List<string>();
        }
    }
}

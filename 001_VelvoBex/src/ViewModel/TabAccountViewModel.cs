using GalaSoft.MvvmLight;
using VelvoBex.Commons;
using VelvoBex.Core.Enitity;
using VelvoBex.Services;
using VelvoBex.UserControls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace VelvoBex.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm/getstarted
    /// </para>
    /// </summary>
    public class TabAccountViewModel : ViewModelBase
    {
        private string _userName = string.Empty;

        public string UserName
        {
            get
            {
                return _userName;
            }

            set
            {
                Set(ref _userName, value);
            }
        }

        private string _email = string.Empty;
        public string Email
        {
            get
            {
                return _email;
            }

            set
            {
                Set(ref _email, value);
            }
        }
        private string _license = string.Empty;
        public string License
        {
            get
            {
                return _license;
            }

            set
            {
                Set(ref _license, value);
            }
        }
        private string _company = string.Empty;
        public string Company
        {
            get
            {
                return _company;
            }

            set
            {
                Set(ref _company, value);
            }
        }


        /// <summary>
        /// Collapsed by default; Update shows it when the server lets the user customise the
        /// encryption.
        /// </summary>
        private Visibility _isShowCheckBox = Visibility.Collapsed;

        public Visibility IsShowCheckBox
        {
            get
            {
                return _isShowCheckBox;
            }

            set
            {
                Set(ref _isShowCheckBox, value);
            }
        }
        private bool _isOnlyShowEncFile = false;

        public bool IsOnlyShowEncFile
        {
            get
            {
                return _isOnlyShowEncFile;
            }

            // Requires ConfigManager.Current.CurrentUserSetting to be set. The service is called
            // only when the value differs from the stored setting. It receives both flags, so the
            // other one is sent with its current field value.
            set
            {
                Set(ref _isOnlyShowEncFile, value);
                if (ConfigManager.Current.CurrentUserSetting.CBEncryptionFileOnly != value)
                {
                    ConfigManager.Current.CurrentUserSetting.CBEncryptionFileOnly = value;
                    ServicesHolder.DesktopServices.UpdateEncConfig(_isOnlyShowEncFile, _isEncFileName);
                }
            }
        }


        private bool _isEncFileName = false;
        public bool IsEncFileName
        {
            get
            {
                return _isEncFileName;
            }

            set
            {
                // Follows the same rule as IsOnlyShowEncFile: it acts only on a real change and
                // sends both flags together.
                Set(ref _isEncFileName, value);
                if (ConfigManager.Current.CurrentUserSetting.CBFileNameEncryption != value)
                {
                    ConfigManager.Current.CurrentUserSetting.CBFileNameEncryption = value;
                    ServicesHolder.DesktopServices.UpdateEncConfig(_isOnlyShowEncFile, _isEncFileName);
                }
            }
        }




        /// <summary>
        /// Initializes a new instance of the TabAccountViewModel class.
        /// </summary>
        public TabAccountViewModel()
        {
            // Reads the settings on creation; later changes arrive through UserSetting_Update.
            LanguageItems = new ObservableCollection<LanguageItem>(ServicesHolder.LanguageService.GetAvailableLanguages() ?? new List<LanguageItem>());
            Update(ConfigManager.Current.CurrentUserSetting);
            MessengerInstance.Register<UserSetting>(this, Message.Update.UserSetting_Update, Update);
        }

        /// <summary>
        /// Null clears the four text fields to empty strings. The two encryption flags are shown
        /// as the settings hold them, without calling the drive.
        /// </summary>
        public void Update(UserSetting newdata)
        {
            if (newdata == null)
            {
                UserName = "";
                Email = "";
                License = "";
                Company = "";
                return;
            }
            UserName = newdata.DisplayName;
            Email = newdata.Email;
            License = newdata.LicenseType;
            Company = newdata.CompanyName;
            IsShowCheckBox = newdata.CBUserCustomiseEncryption ? Visibility.Visible : Visibility.Collapsed;
            Set(nameof(IsOnlyShowEncFile), ref _isOnlyShowEncFile, newdata.CBEncryptionFileOnly);
            Set(nameof(IsEncFileName), ref _isEncFileName, newdata.CBFileNameEncryption);
        }
        private ObservableCollection<LanguageItem> _languageItems;

        public ObservableCollection<LanguageItem> LanguageItems
        {
            get
            {
                return _languageItems;
            }

            set
            {
                Set(ref _languageItems, value);
            }
        }
    }
}

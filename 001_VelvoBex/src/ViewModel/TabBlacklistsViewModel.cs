using GalaSoft.MvvmLight;
using VelvoBex.Commons;
using VelvoBex.Core.Enitity;
using VelvoBex.Desktop.Locations;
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
    public class TabBlacklistsViewModel : ViewModelBase
    {
        private ObservableCollection<string> _processList;
        public ObservableCollection<string> ProcessList
        {
            get
            {
                return _processList;
            }

            set
            {
                Set(ref _processList, value);
            }
        }
        private ObservableCollection<string> _filetypeList;
        public ObservableCollection<string> FiletypeList
        {
            get
            {
                return _filetypeList;
            }

            set
            {
                Set(ref _filetypeList, value);
            }
        }

        /// <summary>
        /// Initializes a new instance of the TabBlacklistsViewModel class.
        /// </summary>
        public TabBlacklistsViewModel()
        {
            // Reads the current settings at creation, then follows every UserSetting_Update
            // message.
            Update(ConfigManager.Current.CurrentUserSetting);
            MessengerInstance.Register<UserSetting>(this, Message.Update.UserSetting_Update, Update);
        }

        /// <summary>
        /// Replaces both lists rather than editing them, so bindings get a new collection. Null
        /// settings or null lists give empty lists, so nothing from the previous user stays shown.
        /// </summary>
        public void Update(UserSetting newdata)
        {
            if (newdata == null)
            {
                ProcessList = new ObservableCollection<string>();
                FiletypeList = new ObservableCollection<string>();
                return;
            }
            ProcessList = new ObservableCollection<string>(newdata.ForbiddenAppName ?? new List<string>());
            FiletypeList = new ObservableCollection<string>(newdata.ForbiddenFileExtension ?? new List<string>());
        }
    }
}

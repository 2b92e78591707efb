/*
 * Keeps the folders tab's list of desktop locations in step with DesktopLocationManager. The whole
 * list is rebuilt from StoredDesktopLocations at construction and on each user-setting update
 * message. Between rebuilds it changes one item at a time from LocationChanged events. ShowAddTip
 * is visible only while the list is empty. AddLocation and RemoveLocation call the manager and
 * leave Locations to these two update paths.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using VelvoBex.Commons;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Utils;
using VelvoBex.Desktop.Locations;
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
    public class TabFoldersViewModel : ViewModelBase
    {
        private Visibility _showAddTip;
        public Visibility ShowAddTip
        {
            get
            {
                return _showAddTip;
            }

            set
            {
                Set(ref _showAddTip, value);
            }
        }

        private ObservableCollection<DesktopLocation> _locations;

        public ObservableCollection<DesktopLocation> Locations
        {
            get
            {
                return _locations;
            }

            set
            {
                Set(ref _locations, value);
            }
        }

        /// <summary>
        /// Initializes a new instance of the TabFoldersViewModel class.
        /// </summary>
        public TabFoldersViewModel()
        {
            // Subscribed before Locations exists; the handler's null check drops any event raised
            // before the list is built.
            DesktopLocationManager.Instance.LocationChanged += Instance_LocationChanged;
            Locations = new ObservableCollection<DesktopLocation>(DesktopLocationManager.Instance.StoredDesktopLocations);
            ShowAddTip = Locations.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            MessengerInstance.Register<UserSetting>(this, Message.Update.UserSetting_Update, Update);
        }

        /// <summary>
        /// Rebuilds from the manager rather than from the received setting, replacing the
        /// collection instance that the view binds to.
        /// </summary>
        private void Update(UserSetting obj)
        {

            Locations = new ObservableCollection<DesktopLocation>(DesktopLocationManager.Instance.StoredDesktopLocations);
            ShowAddTip = Locations.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        }


        private void Instance_LocationChanged(object sender, LocationChangedEventArgs e)
        {
            if (e.Location != null && Locations != null)
            {
                // The bound collection is changed on the UI thread, as WPF requires for
                // collections it observes.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    // Other verbs leave the list as it is but still recompute ShowAddTip; Remove
                    // also leaves the list unchanged when no item equals e.Location.
                    if (e.Verb == LocationChangedVerb.Added)
                    {
                        Locations.Add(e.Location);
                    }
                    else if (e.Verb == LocationChangedVerb.Removed)
                    {
                        Locations.Remove(e.Location);
                    }
                    ShowAddTip = Locations.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                });

            }
        }

        public void AddLocation(string folderPath)
        {
            DesktopLocationManager.Instance.AddCustomDesktopLocation(folderPath, enableDesktopLocation: true);
        }

        public void RemoveLocation(DesktopLocation removeItem)
        {
            DesktopLocationManager.Instance.RemoveDesktopLocation(removeItem, evenAsProvider: true);
        }
    }
}

using System.Windows;
using VelvoBex.ViewModel;
using VelvoBex.Views.Login;
using VelvoBex.Views.Preferences;

namespace VelvoBex.Views
{
    /// <summary>
    /// Creates the program's windows, each with its view model from the Locator resource.
    /// </summary>
    public class ViewManager
    {
        public static ViewManager Current { get; } = new ViewManager();

        private WinLogin loginWin;
        private WinPreferences preferencesWin;

        private static ViewModelLocator Locator => (ViewModelLocator)Application.Current.Resources["Locator"];

        public WinLogin LoginWin => loginWin ?? (loginWin = new WinLogin { DataContext = Locator.LoginVM });

        /// <summary>
        /// One preferences window at a time, brought forward when already open.
        /// </summary>
        public void ShowPreferences()
        {
            if (preferencesWin == null)
            {
                preferencesWin = new WinPreferences { DataContext = Locator.PreferencesVM };
                preferencesWin.Closed += (s, e) => preferencesWin = null;
            }
            preferencesWin.Show();
            preferencesWin.Activate();
        }
    }
}

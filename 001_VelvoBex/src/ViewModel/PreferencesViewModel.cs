using GalaSoft.MvvmLight;
using VelvoBex.Commons;
using VelvoBex.Core.Enitity;
using VelvoBex.Core.Utils;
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
    public class PreferencesViewModel : ViewModelBase
    {
        /// <summary>
        /// The <see cref="WelcomeTitle" /> property's name.
        /// </summary>
        public const string WelcomeTitlePropertyName = "WelcomeTitle";

        private string _welcomeTitle = string.Empty;

        /// <summary>
        /// Initializes a new instance of the PreferencesViewModel class.
        /// </summary>
        public PreferencesViewModel()
        {
            WelcomeTitle = ConfigManager.Current.GetLanguageXMLValue("PreferencesTitle");
        }


        /// <summary>
        /// Gets the WelcomeTitle property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public string WelcomeTitle
        {
            get
            {
                return _welcomeTitle;
            }

            set
            {
                // Raises PropertyChanged with WelcomeTitlePropertyName. That constant must stay
                // equal to this property's name, or bindings to WelcomeTitle are not refreshed.
                Set(WelcomeTitlePropertyName, ref _welcomeTitle, value);
            }
        }
    }
}

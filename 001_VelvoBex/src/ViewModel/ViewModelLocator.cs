/*
 * Registers the five view models with MVVM Light's SimpleIoc once, in the static constructor, and
 * exposes each through an instance property for bindings. SimpleIoc is also set as the
 * CommonServiceLocator provider, which the properties resolve through.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using CommonServiceLocator;

namespace VelvoBex.ViewModel
{
    /// <summary>
    /// This class contains static references to all the view models in the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public class ViewModelLocator
    {
        /// <summary>
        /// Initializes a new instance of the ViewModelLocator class.
        /// </summary>
        static ViewModelLocator()
        {
            // Must be in place before any property getter runs, since each getter resolves through
            // ServiceLocator.Current; the static constructor ensures that.
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            SimpleIoc.Default.Register<PreferencesViewModel>();
            SimpleIoc.Default.Register<LoginViewModel>();
            SimpleIoc.Default.Register<TabAccountViewModel>();
            SimpleIoc.Default.Register<TabFoldersViewModel>();
            SimpleIoc.Default.Register<TabBlacklistsViewModel>();
        }

        public PreferencesViewModel PreferencesVM
        {

            get
            {
                // Without a key, GetInstance returns SimpleIoc's one cached instance, created on
                // first request, so every property access and every locator object share it.
                return ServiceLocator.Current.GetInstance<PreferencesViewModel>();
            }
        }

        public TabFoldersViewModel TabFoldersVM
        {

            get
            {
                return ServiceLocator.Current.GetInstance<TabFoldersViewModel>();
            }
        }

        public TabBlacklistsViewModel TabBlacklistsVM
        {

            get
            {
                return ServiceLocator.Current.GetInstance<TabBlacklistsViewModel>();
            }
        }
        public TabAccountViewModel TabAccountVM
        {
            get
            {
                return ServiceLocator.Current.GetInstance<TabAccountViewModel>();
            }
        }

        public LoginViewModel LoginVM
        {

            get
            {
                return ServiceLocator.Current.GetInstance<LoginViewModel>();
            }
        }




        public static void Cleanup()
        {
        }
    }
}

/*
 * Shows the running assembly's version in the preferences About tab and, when the terms, privacy
 * or contact link is clicked, opens the matching address taken from the current configuration.
 */
using VelvoBex.Commons;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelvoBex.Views.Preferences
{
    /// <summary>
    /// Interaction logic for TabAbout.xaml
    /// </summary>
    public partial class TabAbout : UserControl
    {
        public TabAbout()
        {
            InitializeComponent();

            // Version.ToString() gives all four version parts, for example 1.2.0.0.
            txtVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void linkTerms_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any failure to start the address, such as an empty or unusable value, is swallowed
            // here, so the click just does nothing.
            try
            {
                Process.Start(ConfigManager.Current.LinkTermsAddress);
            }
            catch { }
        }

        private void linkPrivacy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(ConfigManager.Current.LinkPrivacyAddress);
            }
            catch { }
        }

        private void linkContact_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(ConfigManager.Current.LinkContactAddress);
            }
            catch { }
        }
    }
}

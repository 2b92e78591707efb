/*
 * Preferences window; ViewManager supplies its view model and keeps at most one open.
 */
using System.Windows;

namespace VelvoBex.Views.Preferences
{
    /// <summary>
    /// WinPreferences.xaml 的交互逻辑
    /// </summary>
    public partial class WinPreferences : Window
    {
        public WinPreferences()
        {
            InitializeComponent();
        }
    }
}

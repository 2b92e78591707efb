/*
 * Code-behind of the preferences blacklist tab; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace VelvoBex.Views.Preferences
{
    /// <summary>
    /// TabBlacklists.xaml 的交互逻辑
    /// </summary>
    public partial class TabBlacklists : UserControl
    {
        public TabBlacklists()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind of the preferences account tab; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace VelvoBex.Views.Preferences
{
    /// <summary>
    /// TabAccount.xaml 的交互逻辑
    /// </summary>
    public partial class TabAccount : UserControl
    {
        public TabAccount()
        {
            InitializeComponent();
        }
    }
}

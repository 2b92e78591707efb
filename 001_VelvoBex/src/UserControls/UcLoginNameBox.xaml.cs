/*
 * Lets a click on the templated button btnusr move focus into the TextBox named textUserName
 * inside its template, and selects all of that box's text whenever it gains focus.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelvoBex.UserControls
{
    /// <summary>
    ///     UcLoginNameBox.xaml 的交互逻辑
    /// </summary>
    public partial class UcLoginNameBox 
    {
        public UcLoginNameBox()
        {
            InitializeComponent();
        }

        private void usrNameText_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        private void IstButton_Click(object sender, RoutedEventArgs e)
        {
            (btnusr.Template.FindName("textUserName", btnusr) as TextBox)?.Focus();
        }
    }
}

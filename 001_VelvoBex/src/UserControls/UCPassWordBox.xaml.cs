/*
 * Wraps a PasswordBox found inside the template of btnusr once the control has loaded; PassWord
 * reads and writes that box, a button click moves focus into it, and gaining focus selects all its
 * text.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelvoBex.UserControls
{
    /// <summary>
    ///     UCPassWordBox.xaml 的交互逻辑
    /// </summary>
    public partial class UCPassWordBox 
    {
        private PasswordBox passwordText;

        /// <summary>
        /// Usable only after UserControl_Loaded has run, because passwordText stays null until the
        /// template lookup assigns it.
        /// </summary>
        public string PassWord
        {
            get { return passwordText.Password; }
            set { passwordText.Password = value; }
        }


        public UCPassWordBox()
        {
            InitializeComponent();
        }

        private void passwordText_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as PasswordBox)?.SelectAll();
        }

        private void IstButton_Click(object sender, RoutedEventArgs e)
        {
            passwordText?.Focus();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            passwordText = btnusr.Template.FindName("passwordText", btnusr) as PasswordBox;
        }
    }
}

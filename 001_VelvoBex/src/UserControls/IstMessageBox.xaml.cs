/*
 * A modal WPF message window that shows a header, message text and an icon picked by message type,
 * then tells the caller whether the user confirmed. The typed constructor fills the bound
 * properties and swaps the icon and buttons. The hiding ShowDialog blocks until the window closes
 * and returns a flag that only NoBtn_Click and YesBtn_Click set. Escape and the close button leave
 * that flag false, while Enter acts like Yes.
 */
using VelvoBex.Views;
using System;
using System.Windows;
using System.Windows.Input;

namespace VelvoBex.UserControls
{
    /// <summary>
    /// Interaction logic for IstMessageBox.xaml
    /// </summary>
    public partial class IstMessageBox : Window
    {
        public IstMessageType MessageType { get; private set; }

        /// <summary>
        /// Result handed back by ShowDialog. It stays false unless YesBtn_Click runs, so closing
        /// with Escape or the close button reads as "no".
        /// </summary>
        private bool returnValue = false;

        #region Dependency property
        public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register(
            "HeaderText", typeof(string), typeof(IstMessageBox), new PropertyMetadata(""));

        public string HeaderText
        {
            get { return (string)GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }

        public static readonly DependencyProperty MessageContentProperty = DependencyProperty.Register(
            "MessageContent", typeof(string), typeof(IstMessageBox), new PropertyMetadata(""));

        public string MessageContent
        {
            get { return (string)GetValue(MessageContentProperty); }
            set { SetValue(MessageContentProperty, value); }
        }
        #endregion

        public IstMessageBox()
        {
            InitializeComponent();
            // Pointing the DataContext at the window itself lets the XAML bind straight to
            // HeaderText and MessageContent.
            this.DataContext = this;

            // The box is owned by and centred on the login window only while that window is
            // visible. Otherwise it has no owner and centres on the screen.
            if (ViewManager.Current.LoginWin.IsVisible)
            {
                this.Owner = ViewManager.Current.LoginWin;
                this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so InitializeComponent has created
        /// imgLogo and the button controls before SetMsgType changes them.
        /// </summary>
        public IstMessageBox(IstMessageType type, string header, string msgContent)
            : this()
        {
            this.MessageType = type;
            HeaderText = header;
            MessageContent = msgContent;

            SetMsgType(MessageType);
        }

        private void SetMsgType(IstMessageType type)
        {
            Uri uriSource = null;

            // Tips, Warnning and Error all load the same warning image and keep the default OK
            // button. Only YesOrNo uses the confirmation image and replaces the OK button with the
            // Yes/No panel.
            switch (type)
            {
                case IstMessageType.Tips:
                    {
                        uriSource = new Uri(@"pack://application:,,,/Resources/Images/MessageBox/Warning symbol48px.png");
                        break;
                    }
                case IstMessageType.Warnning:
                    {
                        uriSource = new Uri(@"pack://application:,,,/Resources/Images/MessageBox/Warning symbol48px.png");
                        break;
                    }
                case IstMessageType.Error:
                    {
                        uriSource = new Uri(@"pack://application:,,,/Resources/Images/MessageBox/Warning symbol48px.png");
                        break;
                    }
                case IstMessageType.YesOrNo:
                    {
                        uriSource = new Uri(@"pack://application:,,,/Resources/Images/MessageBox/Confirmation symbol_48px.png");
                        // Hidden, unlike Collapsed, keeps the OK button's layout space, so the
                        // panel that replaces it does not shift the surrounding layout.
                        this.msgTypeOkBtn.Visibility = System.Windows.Visibility.Hidden;
                        this.msgTypeYNPanel.Visibility = System.Windows.Visibility.Visible;
                        break;
                    }
            }

            this.imgLogo.Source = new System.Windows.Media.Imaging.BitmapImage(uriSource);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys are ignored unless the window has loaded and is still visible.
            if (this.IsLoaded && this.IsVisible)
            {
                if (e.Key == Key.Escape)
                {
                    this.Close();
                }
                else if (e.Key == Key.Enter)
                {
                    // Enter goes through the Yes handler with null arguments, which that handler
                    // never reads. Enter therefore returns true even when only the OK button is
                    // shown.
                    this.YesBtn_Click(null, null);
                }

                e.Handled = true;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void NoBtn_Click(object sender, RoutedEventArgs e)
        {
            returnValue = false;
            this.Close();
        }

        private void YesBtn_Click(object sender, RoutedEventArgs e)
        {
            returnValue = true;
            this.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left button is down. This check and the empty catch
                // keep a failed drag from escaping the handler.
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    this.DragMove();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Hides Window.ShowDialog so callers get a plain bool taken from returnValue. A call made
        /// through a Window-typed reference still reaches the base method and gets its nullable
        /// DialogResult instead.
        /// </summary>
        public new bool ShowDialog()
        {
            base.ShowDialog();

            return returnValue;
        }
    }
}

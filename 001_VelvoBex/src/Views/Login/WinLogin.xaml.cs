/*
 * Runs the login window: on load it starts the update service and, off the UI thread, reads saved
 * credentials to prefill the user name. Sign-in copies the password into LoginViewModel, awaits
 * Login, and on serverCode 200 saves the remember choice, hides the window, builds the tray icon
 * and opens the virtual disk. Sign-out arrives as an "App_SignOut" messenger message and shows the
 * window again. The sign-up page is created once on first use and then reused.
 */
using VelvoBex.Commons;
using VelvoBex.Services;
using VelvoBex.UserControls;
using VelvoBex.ViewModel;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static VelvoBex.Services.ServicesHolder;

namespace VelvoBex.Views.Login
{
    /// <summary>
    /// WinLogin.xaml 的交互逻辑
    /// </summary>
    public partial class WinLogin : Window
    {
        /// <summary>
        /// Set only after Window_Loaded has finished, so the visibility handler does not clear
        /// fields while the saved login is still being applied.
        /// </summary>
        private bool hasLoad;
        private SignUpPage signUpPage;

        public WinLogin()
        {
            InitializeComponent();
            // The token ties this window to the app-wide sign-out message handled by
            // HandleSignOut.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<string>(this, "App_SignOut", HandleSignOut);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //启动更新服务
            ServicesHolder.AutoUpdateService.Open();

            //保存的用户信息
            await Task.Run(() =>
            {
                string userName, pass;
                // Reading saved info runs on a worker thread; the UI changes are dispatched back,
                // since view-model and control updates belong on the UI thread.
                if (ConfigManager.Current.GetSaveLoginInfo(out userName, out pass))
                {
                    GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        if (this.DataContext is LoginViewModel vm)
                        {
                            vm.IsRemmember = true;
                            vm.LoginName = userName;
                            // Only the name is restored; both the view-model password and the
                            // password box are set empty even when a password was saved.
                            vm.Password = ucPassWordBox.PassWord = "";
                        }
                    });
                }
            });

            hasLoad = true;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible && hasLoad)
            {
                LoginViewModel vm = this.DataContext as LoginViewModel;
                // On re-show, a user who did not choose to be remembered gets empty name and
                // password fields.
                if (vm != null && !vm.IsRemmember)
                {
                    vm.LoginName = "";
                    vm.Password = ucPassWordBox.PassWord = "";
                }
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove requires the left button to still be down; any exception from it is
                // ignored.
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                    DragMove();
            }
            catch (Exception)
            {
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return && this.IsVisible && btnSignIn.IsEnabled)
            {
                // Enter submits only while the window is visible and no sign-in runs.
                btnSignIn_Click(null, null);
            }
        }

        private void btnWinMini_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private async void btnSignIn_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is LoginViewModel vm)
            {
                // The custom password box is the source of truth; its text is copied so the checks
                // and Login read the current value.
                vm.Password = ucPassWordBox.PassWord;
                //验证数据，对非法的数据进行拦截。
                if (string.IsNullOrWhiteSpace(vm.LoginName))
                {
                    NotifyBox.ShowWarning("UserNameTextBoxCannotBeEmpty");
                    return;
                }

                if (string.IsNullOrWhiteSpace(vm.Password))
                {
                    NotifyBox.ShowWarning("PasswordTextBoxCannotBeEmpty");
                    return;
                }
                //异步登录
                Newtonsoft.Json.Linq.JObject reply = await vm.Login();
                int code = reply.Value<int>("serverCode");
                string message = reply.Value<string>("message");
                if (code == 200)
                {
                    // The credentials are saved before the window hides, using the remember flag
                    // from the view model.
                    await ConfigManager.Current.SaveLoginInfoAsync(vm.IsRemmember, vm.LoginName, vm.Password);
                    this.Hide();
                    App.IsLogin = true;
                    App.AppBootStrap.InitSystemTray();
                    //开机加载虚拟磁盘
                    ServicesHolder.DesktopServices.OpenVirtualDisk();
                }
                else
                {
                    // 1012 locks the dongle and 1013 resets it; both still show the server error
                    // text afterward.
                    if (code == 1012) //Device missing
                    {
                        DongleService.Lock();
                    }
                    else if (code == 1013)//Device changed, need reset
                    {
                        DongleService.Reset();
                    }
                    NotifyBox.ShowErrorText(ErrorConstants.GetServerErrorText(code, message));
                }
            }
        }

        private void btnSignUp_Click(object sender, RoutedEventArgs e)
        {
            // Created once and kept in suPanel, so later clicks only show it again.
            if (this.signUpPage == null)
            {
                this.signUpPage = new SignUpPage();
                this.suPanel.Child = this.signUpPage;
            }
            this.suPanel.Visibility = Visibility.Visible;
            this.btnHideSuPanel.Visibility = Visibility.Visible;
        }

        private void btnForgotpw_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(VelvoBex.Commons.ConfigManager.Current.LinkForgotPasswordAddress);
            }
            catch (Exception)
            {
            }
        }

        private void btnHideSuPanel_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the panel triggers SignUpPage's visibility handler, which clears its fields.
            this.suPanel.Visibility = Visibility.Collapsed;
            this.btnHideSuPanel.Visibility = Visibility.Collapsed;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window alone does not end the app; Exit on the bootstrapper follows.
            this.Close();
            App.AppBootStrap.Exit();
        }

        private void HandleSignOut(string obj)
        {
            App.IsLogin = false;
            if (this.DataContext is LoginViewModel vm)
            {
                // Re-enables the login button and wipes the password so the next sign-in starts
                // clean; the name is kept.
                vm.IsLoginBtnEable = true;
                vm.Password = null;
                this.ucPassWordBox.PassWord = "";
            }
            this.Show();
        }


        public void ShowForeground()
        {
            // A minimized window is restored; otherwise LoginWin is briefly made Topmost and shown
            // to bring it in front of other windows.
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }
            else
            {
                ViewManager.Current.LoginWin.Topmost = true;
                ViewManager.Current.LoginWin.Show();
                ViewManager.Current.LoginWin.Topmost = false;
            }
        }
    }
}

/*
 * Runs the sign-up panel with two tabs: tab 0 creates a new account from the full form, and tab 1
 * registers an existing account's email with this device. Each time the panel becomes visible it
 * reads the serial number of the single attached dongle into both device boxes, and each time it
 * is hidden it clears every field. btnReg_Click checks the fields in a fixed order and stops at
 * the first failure with a warning, then sends one of two RegisterUserAsync overloads and shows
 * the server's message. The two PasswordBoxes are kept in sync with the NewPassword and
 * CNewPassword dependency properties through change callbacks in both directions, and the same
 * handlers drive the match icons.
 */
using GalaSoft.MvvmLight.Threading;
using VelvoBex.Commons;
using VelvoBex.UserControls;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using static VelvoBex.Services.ServicesHolder;

namespace VelvoBex.Views.Login
{
    /// <summary>
    /// SignUpPage.xaml 的交互逻辑
    /// </summary>
    public partial class SignUpPage : UserControl
    {
        public SignUpPage()
        {
            InitializeComponent();
            // toggleChangeTab_Checked maps the checked state to tab 0, so the page opens on the
            // new-account tab.
            this.toggleChangeTab.IsChecked = true;
            // Makes this page the binding source for the two password boxes, where the NewPassword
            // and CNewPassword properties live.
            this.txtPassword.DataContext = this;
            this.txtEnterPassword.DataContext = this;
            // Unchecked means type 0, so PIN and license are not required until the user switches
            // the sign type.
            this.tbtnSignType.IsChecked = false;
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // On show, the serial is refreshed silently; error boxes only appear from the refresh
            // button.
            if (this.IsVisible)
            {
                UpdateDeviceSN();
                return;
            }

            try
            {
                this.txtUserName.Text = "";
                this.txtEmail.Text = "";
                this.txtConfirmEmail.Text = "";
                // Clearing these properties also empties the PasswordBoxes through
                // NewPasswordChanged and CNewPasswordChanged.
                this.NewPassword = "";
                this.CNewPassword = "";
                this.txtFirstName.Text = "";
                this.txtLastName.Text = "";
                this.txtPIN.Text = "";
                this.txtPhone.Text = "";
                this.txtDevice.Text = "";
                this.txtLicense.Text = "";
                this.txtExistEmail.Text = "";
                this.txtExistPIN.Text = "";
                this.txtExistDevice.Text = "";
                this.txtExistLicense.Text = "";
            }
            catch (Exception)
            {
            }
        }

        private void btnRefreshDevice_Click(object sender, RoutedEventArgs e)
        {
            UpdateDeviceSN(true);
        }

        private async void btnReg_Click(object sender, RoutedEventArgs e)
        {
            // Tab 0 is the full new-account form; any other index is the existing-account form.
            if (this.tabc.SelectedIndex == 0)
            {
                // Refuses before any field checks when the dongle service does not report that
                // registration is possible.
                if (!DongleService.GetRegisterFlag())
                {
                    NotifyBox.ShowWarning("LoginNoDeviceFounded", false);
                    return;
                }

                string userName = this.txtUserName.Text;
                string Email = this.txtEmail.Text;
                string CEmail = this.txtConfirmEmail.Text;
                // txtEnterPassword holds the first password and txtPassword the confirmation;
                // CPassword is the value sent.
                string Password = this.txtEnterPassword.Password;
                string CPassword = this.txtPassword.Password;
                string firstName = this.txtFirstName.Text;
                string lastName = this.txtLastName.Text;
                string pin = this.txtPIN.Text;
                string device = this.txtDevice.Text;
                string license = this.txtLicense.Text;
                string phone = this.txtPhone.Text;
                int type = 0;

                if (string.IsNullOrWhiteSpace(userName))
                {
                    NotifyBox.ShowWarning("SignUpUserNameNull", false);
                    return;
                }

                // The pattern needs a leading letter plus 2 to 29 letters, digits, '_' or '-', so
                // 3 to 30 characters: "ab" fails, "a_1" passes, "1abc" fails.
                userName = userName.Trim();
                if (!Regex.IsMatch(userName, @"^[A-Za-z][A-Za-z0-9_-]{2,29}$"))
                {
                    NotifyBox.ShowWarning("SignUpUserNameTips", false);
                    return;
                }

                if (string.IsNullOrWhiteSpace(Email))
                {
                    NotifyBox.ShowWarning("SignUpEmailNull", false);
                    return;
                }

                if (string.IsNullOrWhiteSpace(CEmail))
                {
                    NotifyBox.ShowWarning("SignUpCEmailNull", false);
                    return;
                }
                if (Email != CEmail)
                {
                    NotifyBox.ShowWarning("SignUpEmailNotEqual", false);
                    return;
                }
                if (string.IsNullOrWhiteSpace(Password))
                {
                    NotifyBox.ShowWarning("SignUpPasswordNull", false);
                    return;
                }
                if (string.IsNullOrWhiteSpace(CPassword))
                {
                    NotifyBox.ShowWarning("SignUpCPasswordNull", false);
                    return;
                }
                if (Password != CPassword)
                {
                    NotifyBox.ShowWarning("SignUpPasswordNotEqual", false);
                    return;
                }

                if (!CheckPassWord(CPassword))
                {
                    NotifyBox.ShowWarning(ConfigManager.Current.GetLanguageXMLValue("TextPasswordTips"), false);
                    return;
                }

                if (string.IsNullOrWhiteSpace(firstName))
                {
                    NotifyBox.ShowWarning("SignUpFirstNameNull", false);
                    return;
                }

                firstName = firstName.Trim();
                // Any digit anywhere rejects the name, e.g. "Ann2"; letters, spaces and
                // punctuation are allowed.
                if (Regex.IsMatch(firstName, @"[0-9]+"))
                {
                    NotifyBox.ShowWarning("SignUpFirstNameNotNumber", false);
                    return;
                }

                if (string.IsNullOrWhiteSpace(lastName))
                {
                    NotifyBox.ShowWarning("SignUpLastNameNull", false);
                    return;
                }

                lastName = lastName.Trim();
                if (Regex.IsMatch(lastName, @"[0-9]+"))
                {
                    NotifyBox.ShowWarning("SignUpLastNameNotNumber", false);
                    return;
                }

                // "Not found Device" is treated the same as an empty box; the device box otherwise
                // holds the serial filled in by UpdateDeviceSN.
                if (string.IsNullOrWhiteSpace(device) || device == "Not found Device")
                {
                    NotifyBox.ShowWarning("SignUpSNNull", false);
                    return;
                }

                device = device.Trim();
                // A checked sign-type toggle selects type 1, which requires both PIN and license;
                // type 0 sends both as empty strings whatever was typed.
                if (this.tbtnSignType.IsChecked.Value)
                {
                    type = 1;
                    if (string.IsNullOrWhiteSpace(pin))
                    {
                        NotifyBox.ShowWarning("SignUpPinNull", false);
                        return;
                    }

                    pin = pin.Trim();
                    if (string.IsNullOrWhiteSpace(license))
                    {
                        NotifyBox.ShowWarning("SignUpLicenseNull", false);
                        return;
                    }
                    license = license.Trim();
                }
                else
                {
                    type = 0;
                    pin = "";
                    license = "";
                }

                // Phone is optional; when given it must be 5 to 30 characters of digits, spaces,
                // '-' or '+', e.g. "+1 555-0100" passes and "555" fails.
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    phone = phone.Trim();
                    Regex regex = new Regex(@"^[0-9- +]{5,30}$");
                    if (!regex.IsMatch(phone))
                    {
                        NotifyBox.ShowWarning("SignUpPhoneNumberType", false);
                        return;
                    }
                }

                // The loading panel covers the form while the request is awaited and is collapsed
                // after the message box is shown.
                this.panelLoading.Visibility = Visibility.Visible;
                JObject reply = await RESTService.RegisterUserAsync(userName, CEmail, CPassword, firstName, lastName, pin, device, license, phone, type);
                // serverCode is the transport-level status; only at 200 does the body's own "code"
                // replace it before being turned into text.
                int code = reply.Value<int>("serverCode");
                string message = reply.Value<string>("message");
                if (code == 200)
                {
                    code = reply.Value<int>("code");
                    // Success and failure both end in a message box; the text comes from
                    // ErrorConstants for whichever code was chosen.
                    NotifyBox.ShowBox(ErrorConstants.GetServerErrorText(code, message), false);
                }
                else
                {
                    NotifyBox.ShowBox(ErrorConstants.GetServerErrorText(code, message), false);
                }

                this.panelLoading.Visibility = Visibility.Collapsed;
            }
            else
            {
                string Email = this.txtExistEmail.Text;
                string pin = this.txtExistPIN.Text;
                string device = this.txtExistDevice.Text;
                string license = this.txtExistLicense.Text;
                int type = 0;

                if (string.IsNullOrWhiteSpace(Email))
                {
                    NotifyBox.ShowWarning("SignUpEmailNull", false);
                    return;
                }
                // Unlike tab 0, the email here is trimmed before use.
                Email = Email.Trim();
                if (string.IsNullOrWhiteSpace(device) || device == "Not found Device")
                {
                    NotifyBox.ShowWarning("SignUpSNNull", false);
                    return;
                }

                device = device.Trim();
                // tbTab2SignType plays the same role for this tab as tbtnSignType does for tab 0.
                if (this.tbTab2SignType.IsChecked.Value)
                {
                    type = 1;
                    if (string.IsNullOrWhiteSpace(pin))
                    {
                        NotifyBox.ShowWarning("SignUpPinNull", false);
                        return;
                    }

                    pin = pin.Trim();
                    if (string.IsNullOrWhiteSpace(license))
                    {
                        NotifyBox.ShowWarning("SignUpLicenseNull", false);
                        return;
                    }
                    license = license.Trim();
                }
                else
                {
                    type = 0;
                    pin = "";
                    license = "";
                }

                this.panelLoading.Visibility = Visibility.Visible;
                // Five-argument overload: links the email to the device without name, password or
                // phone.
                JObject reply = await RESTService.RegisterUserAsync(Email, pin, device, license, type);
                int code = reply.Value<int>("serverCode");
                string message = reply.Value<string>("message");
                if (code == 200)
                {
                    code = reply.Value<int>("code");
                    NotifyBox.ShowBox(ErrorConstants.GetServerErrorText(code, message), false);
                }
                else
                {
                    NotifyBox.ShowBox(ErrorConstants.GetServerErrorText(code, message), false);
                }

                this.panelLoading.Visibility = Visibility.Collapsed;
            }
        }

        private void pwbCNew_PasswordChanged(object sender, RoutedEventArgs e)
        {

        }

        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Opens the configured terms link through the shell; a failure to launch is
                // ignored.
                Process.Start(VelvoBex.Commons.ConfigManager.Current.LinkTermsAddress);
            }
            catch (Exception)
            {
            }
        }

        private void TextBlock2_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start(VelvoBex.Commons.ConfigManager.Current.LinkPrivacyAddress);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// async void, so callers such as the visibility handler do not wait for it and exceptions
        /// are not returned to them.
        /// </summary>
        private async void UpdateDeviceSN(bool isShowBox = false)
        {
            uint DevNum = await DongleService.GetDevNumAsync();
            // Only exactly one dongle fills the boxes; with none or several the boxes keep their
            // previous text.
            if (DevNum == 1)
            {
                string SN = DongleService.GetDeviceSN();
                this.txtExistDevice.Text = SN;
                this.txtDevice.Text = SN;
            }
            else
            {
                // Errors are shown only for the refresh button; 0 reports no device and more than
                // 1 reports multiple devices.
                if (isShowBox)
                {
                    if (DevNum == 0)
                        NotifyBox.ShowErrors("LoginNoDeviceFounded");
                    else if (DevNum > 1)
                        NotifyBox.ShowErrors("LoginMultiDeviceFounded");

                }
            }
        }

        /// <summary>
        /// Length rule only: a non-null string of 8 to 64 characters of any kind, e.g. "abcdefgh"
        /// passes and "abc1234" (7) fails; null fails before the regex runs.
        /// </summary>
        bool CheckPassWord(string psw)
        {
            if (psw == null)
                return false;
            Regex regex = new Regex(@"^.{8,64}$", RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline);
            return regex.IsMatch(psw);
        }

        /// <summary>
        /// Mirrors txtEnterPassword's text as a dependency property, since PasswordBox.Password
        /// itself cannot be bound; default is an empty string.
        /// </summary>
        public static readonly DependencyProperty NewPasswordProperty =
            DependencyProperty.Register("NewPassword", typeof(string), typeof(SignUpPage), new PropertyMetadata("", NewPasswordChanged));

        public string NewPassword
        {
            get { return (string)GetValue(NewPasswordProperty); }
            set { SetValue(NewPasswordProperty, value); }
        }


        private static void NewPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SignUpPage).NewPasswordChanged();
        }
        private void NewPasswordChanged()
        {
            // The inequality check stops a loop: writing Password raises PasswordChanged, which
            // writes this property back only if it differs. The null check covers a callback
            // arriving before the named control exists.
            if (this.txtEnterPassword != null && this.txtEnterPassword.Password != this.NewPassword)
            {
                this.txtEnterPassword.Password = this.NewPassword;
            }
        }

        #region

        /// <summary>
        /// Mirror of txtPassword, the confirmation box, kept in sync the same way as NewPassword.
        /// </summary>
        public static readonly DependencyProperty CNewPasswordProperty =
           DependencyProperty.Register("CNewPassword", typeof(string), typeof(SignUpPage), new PropertyMetadata("", CNewPasswordChanged));

        public string CNewPassword
        {
            get { return (string)GetValue(CNewPasswordProperty); }
            set { SetValue(CNewPasswordProperty, value); }
        }


        private static void CNewPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as SignUpPage).CNewPasswordChanged();
        }
        private void CNewPasswordChanged()
        {
            if (this.txtPassword != null && this.txtPassword.Password != this.CNewPassword)
            {
                this.txtPassword.Password = this.CNewPassword;
            }
        }
        #endregion   
        #region New Password

        private void toggleChangeTab_Checked(object sender, RoutedEventArgs e)
        {
            this.tabc.SelectedIndex = 0;
        }

        private void toggleChangeTab_Unchecked(object sender, RoutedEventArgs e)
        {
            this.tabc.SelectedIndex = 1;
        }

        /// <summary>
        /// Updates NewPassword from the box, then recomputes both icons: iconTestPwbC when the
        /// first password meets CheckPassWord, and iconPwbC only when the confirmation is also
        /// non-empty and identical.
        /// </summary>
        private void txtEnterPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.NewPassword != this.txtEnterPassword.Password)
            {
                this.NewPassword = this.txtEnterPassword.Password;
            }
            //在认为用户确实有意输入了密码的情况下，显示密码验证的图标
            if (CheckPassWord(txtEnterPassword.Password))
            {
                this.iconTestPwbC.Visibility = Visibility.Visible;
                //如果此时两个密码框一致，那么再把第二个密码框的验证图标显示出来
                var pwb1Content = txtEnterPassword.Password;
                // Example: first "abcdefgh", second "abcdefg" hides iconPwbC; with both "abcdefgh"
                // it shows. When the first password fails the length rule, both icons are hidden.
                if (string.IsNullOrEmpty(txtPassword.Password) || pwb1Content != txtPassword.Password)
                    this.iconPwbC.Visibility = Visibility.Collapsed;
                else
                    this.iconPwbC.Visibility = Visibility.Visible;
            }
            else
            {
                this.iconTestPwbC.Visibility = Visibility.Collapsed;
                this.iconPwbC.Visibility = Visibility.Collapsed;
            }

        }

        /// <summary>
        /// Typing in the confirmation box changes only iconPwbC's outcome, so this reuses the first
        /// box's handler with null arguments to refresh both icons.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.CNewPassword != this.txtPassword.Password)
            {
                this.CNewPassword = this.txtPassword.Password;
            }
            //在认为用户确实有意输入了密码的情况下，显示密码验证的图标
            txtEnterPassword_PasswordChanged(null, null);
        }



        #endregion

        /// <summary>
        /// Shows the confirm-email icon only when both boxes are non-empty and match exactly; it is
        /// recalculated when the confirmation text changes.
        /// </summary>
        private void txtConfirmEmail_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            var email = txtEmail.Text;
            var confirmEmail = txtConfirmEmail.Text;
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(confirmEmail) || email != confirmEmail)
                this.iconConfirmEmail.Visibility = Visibility.Collapsed;
            else
                this.iconConfirmEmail.Visibility = Visibility.Visible;
        }

    }
}

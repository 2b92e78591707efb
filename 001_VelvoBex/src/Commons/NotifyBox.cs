using System;
using System.Windows;
using VelvoBex.Core.Utils;
using VelvoBex.UserControls;

namespace VelvoBex.Commons
{
    /// <summary>
    /// Shows the program's messages in an IstMessageBox on the UI thread. A key is looked up in the
    /// language file (the key itself when it has no text) and its placeholders replaced. With
    /// isAsync the caller does not wait for the box to close.
    /// </summary>
    public static class NotifyBox
    {
        public static void ShowTips(string key, bool isAsync = false)
        {
            Show(IstMessageType.Tips, GetText(key, null, null), isAsync);
        }

        public static void ShowWarning(string key, bool isAsync = false)
        {
            Show(IstMessageType.Warnning, GetText(key, null, null), isAsync);
        }

        public static void ShowWarning(string key, string[] placeholders, string[] values, bool isAsync = false)
        {
            Show(IstMessageType.Warnning, GetText(key, placeholders, values), isAsync);
        }

        /// <summary>
        /// The extra text goes before the message with extraFirst, else after it.
        /// </summary>
        public static void ShowErrors(string key, bool isAsync = false, string extra = null, bool extraFirst = false)
        {
            var text = GetText(key, null, null);
            Show(IstMessageType.Error, extraFirst ? extra + text : text + extra, isAsync);
        }

        /// <summary>
        /// Shows the text as it is.
        /// </summary>
        public static void ShowErrorText(string text)
        {
            Show(IstMessageType.Error, text, false);
        }

        public static void ShowBox(string text, bool isAsync = false)
        {
            Show(IstMessageType.Tips, text, isAsync);
        }

        public static bool ShowYesOrNo(string key, string[] placeholders, string[] values)
        {
            return Show(IstMessageType.YesOrNo, GetText(key, placeholders, values), false);
        }

        private static string GetText(string key, string[] placeholders, string[] values)
        {
            var text = ConfigManager.Current.GetLanguageXMLValue(key) ?? key;
            for (int i = 0; placeholders != null && i < placeholders.Length; i++)
            {
                text = text.Replace(placeholders[i], values[i]);
            }
            return text;
        }

        private static bool Show(IstMessageType type, string text, bool isAsync)
        {
            LogOutHelper.ClientLog.Info("NotifyBox " + type + ": " + text);
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return false;
            }
            bool result = false;
            Action show = () => result = new IstMessageBox(type, ConfigManager.Current.GetLanguageXMLValue(type.ToString()) ?? type.ToString(), text).ShowDialog();
            if (isAsync)
            {
                dispatcher.BeginInvoke(show);
            }
            else
            {
                dispatcher.Invoke(show);
            }
            return result;
        }
    }
}

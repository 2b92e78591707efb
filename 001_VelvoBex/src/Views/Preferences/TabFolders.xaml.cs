/*
 * Preferences tab for protected folders: picks a folder to add or removes the selected one,
 * passing each to TabFoldersViewModel and showing failures in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VelvoBex.Commons;
using VelvoBex.Desktop.Locations;
using VelvoBex.Desktop.Locations.Exceptions;
using VelvoBex.ViewModel;

namespace VelvoBex.Views.Preferences
{
    /// <summary>
    /// TabFolders.xaml 的交互逻辑
    /// </summary>
    public partial class TabFolders : UserControl
    {
        public TabFolders()
        {
            InitializeComponent();
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Cancelling the folder picker returns without adding anything.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                try
                {
                    (DataContext as TabFoldersViewModel)?.AddLocation(dialog.SelectedPath);
                }
                catch (AddDesktopLocationFailedException ex)
                {
                    // The exception's type name is the language key, and the rejected path is
                    // appended after the message.
                    NotifyBox.ShowErrors(ex.GetType().Name, false, ex.Path);
                }
                catch (Exception ex)
                {
                    // Any other failure is shown with its raw message and not looked up in the
                    // language file.
                    NotifyBox.ShowErrorText(ex.Message);
                }
            }
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing unless a DesktopLocation is selected in the list.
            if (lstLocations.SelectedItem is DesktopLocation location)
            {
                (DataContext as TabFoldersViewModel)?.RemoveLocation(location);
            }
        }
    }
}

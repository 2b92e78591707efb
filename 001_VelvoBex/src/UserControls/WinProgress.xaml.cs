/*
 * Shows byte-transfer progress in a draggable window whose DataContext is itself, so HeaderText
 * and Value drive the XAML bindings. DoProgressChanged is marshalled onto the UI thread, sets the
 * Value percentage and the kilobyte text, and closes the window once Current reaches Total.
 */
using System;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Threading;
using VelvoBex.Core.Enitity;

namespace VelvoBex.UserControls
{
    /// <summary>
    ///     WinProgress.xaml 的交互逻辑
    /// </summary>
    public partial class WinProgress
    {
        public static readonly DependencyProperty HeaderTextProperty =
            DependencyProperty.Register("HeaderText", typeof(string), typeof(WinProgress), new PropertyMetadata(""));

        public string HeaderText
        {
            get { return (string) GetValue(HeaderTextProperty); }
            set { SetValue(HeaderTextProperty, value); }
        }


        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(float), typeof(WinProgress), new PropertyMetadata(0F));

        public float Value
        {
            get { return (float) GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public WinProgress()
        {
            InitializeComponent();
            DataContext = this;
            Value = 0;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws unless the left button is down, so the check and the swallowed
                // exception keep a stray mouse event from bringing the window down.
                if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
            }
            catch (Exception)
            {
            }
        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
        }

        public void DoProgressChanged(ByteProgress progress)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // Below one percent, the bar is held at 1 and the text shows the one-percent mark
                // instead of Current; e.g. Total 204800 with Current 1000 gives Value 1 and "
                // 2kb/200kb".
                if (progress.Current < progress.Total/100)
                {
                    Value = 1;
                    txtProgress.Text = $" {progress.Total/100/1024}kb/{progress.Total/1024}kb";
                }
                else
                {
                    // For example, Current 102400 of Total 204800 gives 50.
                    Value = progress.Current/(float) progress.Total*100;
                    txtProgress.Text = $" {progress.Current/1024}kb/{progress.Total/1024}kb";
                }
                if (progress.Current >= progress.Total)
                {
                    // Skips Close when the window is no longer shown.
                    if (IsVisible)
                    {
                        Close();
                    }
                }
            });
        }
    }
}

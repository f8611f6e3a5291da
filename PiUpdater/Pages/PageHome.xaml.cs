/*
 * Shows the running assembly's version on the home page and opens the update-detail window,
 * keeping at most one instance. A later click re-shows and activates the existing window, and its
 * Closed event clears the reference so the next click creates a fresh one.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using UpdaterCore;

namespace PiUpdater.Pages
{
    /// <summary>
    /// PageHome.xaml 的交互逻辑
    /// </summary>
    public partial class PageHome : UserControl
    {
        private UpdateDetailWindow? window = null;

        public PageHome()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            // The version can be null, which shows as empty text.
            lblVersion.Text = ver??"";
        }

        private void BtnUpdateDetail_Click(object sender, RoutedEventArgs e)
        {
            if (window != null) {
                window.Show();
                window.Activate();
                return;
            }
            window = new UpdateDetailWindow();
            window.Closed += Window_Closed;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.Show();
            window.Activate();
            
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            window = null;
        }
    }
}

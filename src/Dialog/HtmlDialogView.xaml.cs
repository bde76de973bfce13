/*
 * Hosts a web browser that loads the view model's Source when the control loads. Any later link
 * the page follows is sent to Process.Start instead of being navigated inside the dialog.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Creative.MinecraftScan.Dialog
{
    public partial class HtmlDialogView : UserControl
    {
        /// <summary>
        /// False until the first navigation, which is let through; every navigation after that is
        /// cancelled.
        /// </summary>
        private bool willNavigate;

        public HtmlDialogView()
        {
            InitializeComponent();
        }

        private void webBrowser1_Navigating(
          object sender,
          NavigatingCancelEventArgs e)
        {
            if (!willNavigate)
            {
                willNavigate = true;
            }
            else
            {
                e.Cancel = true;

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = e.Uri.ToString()
                };

                Process.Start(startInfo);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is HtmlDialogViewModel vm)
            {
                myWebBrowser.Navigate(vm.Source);
            }
        }
    }
}

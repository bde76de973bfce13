/*
 * Backs the About dialog. It builds its heading from the application title resource and exposes
 * the running assembly's version. It offers commands that start the privacy page address through
 * Process.Start or close the dialog with a No result.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.Reflection;
using System.Windows;
using Creative.MinecraftScan.Properties;
using Creative.MinecraftScan.Utils;

namespace Creative.MinecraftScan.Dialog
{
    public class AboutDialogViewModel : DialogViewModelBase
    {
        public string Version { get; set; }
        public RelayCommand PrivacyPolicyCommand { get; set; }
        public RelayCommand<object> NoCommand { get; set; }

        public AboutDialogViewModel()
        {
            // The title is set only when the resource exists and is a string, so otherwise
            // HasTitle below stays false.
            if( Application.Current.TryFindResource( ResourceIds.AppTitle ) is string appTitle )
                this.Title = string.Format(Resources.AboutTitleHeader, appTitle);

            if (this.Title != null)
                this.HasTitle = true;

            Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            NoCommand = new RelayCommand<object>( OnNoClicked );

            PrivacyPolicyCommand = new RelayCommand( PrivacyPolicyClicked );
        }

        private void PrivacyPolicyClicked()
        {
            System.Diagnostics.Process.Start("https://vendor.example/home/privacy");
        }

        void OnNoClicked(object parameter)
        {
            // The view passes its window as the parameter; anything else only records the result
            // without closing.
            this.CloseDialogWithResult( parameter as Window, DialogResult.No );
        }
    }
}

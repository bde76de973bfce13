/*
 * Backs a message box style dialog. The MessageBoxButton choice decides which of three buttons the
 * view shows and what they say, and each button closes the dialog with its own result. An OK
 * button is the Yes button with OK text, so pressing it reports DialogResult.Yes.
 */
using GalaSoft.MvvmLight.Command;
using System.Windows;
using Creative.MinecraftScan.Properties;

namespace Creative.MinecraftScan.Dialog
{
    public class SimpleMessageDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// SetMode runs before the title is set; a null title leaves HasTitle false.
        /// </summary>
        public SimpleMessageDialogViewModel( string message, MessageBoxButton messageBoxButtons, string title = null)
        {
            this.SetMode( messageBoxButtons );
            
            if (title != null)
            {
                this.Title = title;
                this.HasTitle = true;
            }
            this.Message = message;

            YesCommand = new RelayCommand<object>(OnYesClicked);
            NoCommand = new RelayCommand<object>(OnNoClicked);
            CancelCommand = new RelayCommand<object>(OnCancelClicked);
        }

        /// <summary>
        /// Only turns options on. Each handled value shows the Yes button; OKCancel and YesNoCancel
        /// add Cancel, and YesNo and YesNoCancel add No. A later call keeps buttons shown by an
        /// earlier one, and no property change is raised here.
        /// </summary>
        public void SetMode( MessageBoxButton messageBoxButtons )
        {
            switch( messageBoxButtons )
            {
                case MessageBoxButton.OK:
                    this.HasYesOption = true;
                    this.DialogYesButtonText = Resources.DialogOKButtonText;
                    break;

                case MessageBoxButton.OKCancel:
                    this.HasYesOption = true;
                    this.DialogYesButtonText = Resources.DialogOKButtonText;

                    this.HasCancelOption = true;
                    this.DialogCancelButtonText = Resources.DialogCancelButtonText;
                    break;

                // YesNo, for example, shows Yes and No with their own texts and leaves Cancel
                // hidden.
                case MessageBoxButton.YesNo:
                    this.HasYesOption = true;
                    this.DialogYesButtonText = Resources.DialogYesButtonText;

                    this.HasNoOption = true;
                    this.DialogNoButtonText = Resources.DialogNoButtonText;
                    break;


                case MessageBoxButton.YesNoCancel:
                    this.HasYesOption = true;
                    this.DialogYesButtonText = Resources.DialogYesButtonText;

                    this.HasNoOption = true;
                    this.DialogNoButtonText = Resources.DialogNoButtonText;

                    this.HasCancelOption = true;
                    this.DialogCancelButtonText = Resources.DialogCancelButtonText;
                    break;
            }
        }

        public string Message { get; set; }

        public string DialogYesButtonText { get; set; }
        public string DialogNoButtonText { get; set; }
        public string DialogCancelButtonText { get; set; }

        public bool HasYesOption { get; set; }
        public bool HasNoOption { get; set; }
        public bool HasCancelOption { get; set; }

        public RelayCommand<object> YesCommand { get; set; }
        public RelayCommand<object> NoCommand { get; set; }
        public RelayCommand<object> CancelCommand { get; set; }

        void OnYesClicked(object parameter)
        {
            this.CloseDialogWithResult( parameter as Window, DialogResult.Yes );
        }

        void OnCancelClicked(object parameter)
        {
            this.CloseDialogWithResult( parameter as Window, DialogResult.Cancel );
        }

        void OnNoClicked(object parameter)
        {
            this.CloseDialogWithResult( parameter as Window, DialogResult.No );
        }
    }
}

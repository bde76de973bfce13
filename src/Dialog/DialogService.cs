/*
 * Shows dialogs owned by the main window. The modal one blocks until closed and returns the result
 * its view model recorded. The modeless help window is kept in a static field, so opening a new
 * one first closes the previous one.
 */
namespace Creative.MinecraftScan.Dialog
{
    public class DialogService
    {
        private static HelpDialogWindow helpWindow;

        public static DialogResult OpenDialog(DialogViewModelBase vm, bool allowTransparency = true)
        {
            var dialog = new DialogWindow();

            dialog.AllowsTransparency = allowTransparency;
            dialog.DataContext = vm;
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.ShowDialog();

            // If the window closed without CloseDialogWithResult, this is whatever
            // UserDialogResult already held.
            var dialogResult = ( dialog.DataContext as DialogViewModelBase ).UserDialogResult;

            return dialogResult;
        }

        public static void OpenHelpDialog( HtmlDialogViewModel vm )
        {
            if( helpWindow != null )
            {
                helpWindow.Close();
                helpWindow = null;
            }

            var dialog = new HelpDialogWindow();

            dialog.DataContext = vm;
            dialog.Owner = System.Windows.Application.Current.MainWindow;
            dialog.Show();

            helpWindow = dialog;
        }
    }
}

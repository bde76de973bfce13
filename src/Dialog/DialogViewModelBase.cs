/*
 * Shared base for modal dialog view models, holding title state and the answer the user chose.
 */
using GalaSoft.MvvmLight;
using System.Windows;

namespace Creative.MinecraftScan.Dialog
{
    public abstract class DialogViewModelBase : ViewModelBase
    {
        public string Title { get; set; }
        public bool HasTitle { get; set; }
        public DialogResult UserDialogResult { get; private set; }

        public void CloseDialogWithResult(Window dialog, DialogResult result)
        {
            // The answer is stored first; setting DialogResult to true then only closes the modal
            // window, so callers read UserDialogResult instead.
            UserDialogResult = result;

            if (dialog != null)
                dialog.DialogResult = true;
        }
    }
}

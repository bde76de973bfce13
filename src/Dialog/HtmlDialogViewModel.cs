/*
 * Backs the help window that DialogService opens without blocking. It carries an optional title
 * and page address, and its Yes, No and Cancel commands each close the window passed to them.
 */
using GalaSoft.MvvmLight.Command;
using System.Windows;

namespace Creative.MinecraftScan.Dialog
{
    public class HtmlDialogViewModel
    {
        /// <summary>
        /// Both arguments are optional; a null title leaves HasTitle false and a null source leaves
        /// Source null.
        /// </summary>
        public HtmlDialogViewModel(string title = null,
                                        string source = null
                                        )
        {
            if (title != null)
            {
                this.Title = title;
                this.HasTitle = true;
            }
            if (source != null)
                this.Source = source;

            YesCommand = new RelayCommand<object>(OnYesClicked);
            NoCommand = new RelayCommand<object>(OnNoClicked);
            CancelCommand = new RelayCommand<object>(OnCancelClicked);
        }


        /// <summary>
        /// Closes the given window directly rather than through DialogResult, since that property
        /// may only be set on a window shown with ShowDialog; a parameter that is not a Window does
        /// nothing.
        /// </summary>
        public void CloseWindow(Window window, DialogResult result)
        {
            if (window != null)
                window.Close();
        }

        public string Title { get; set; }
        public bool HasTitle { get; set; }
        public string Source { get; set; }

        public RelayCommand<object> YesCommand { get; set; }
        public RelayCommand<object> NoCommand { get; set; }
        public RelayCommand<object> CancelCommand { get; set; }

        void OnYesClicked(object parameter)
        {
            this.CloseWindow(parameter as Window, DialogResult.Yes);
        }

        void OnCancelClicked(object parameter)
        {
            this.CloseWindow(parameter as Window, DialogResult.Cancel);
        }

        void OnNoClicked(object parameter)
        {
            this.CloseWindow(parameter as Window, DialogResult.No);
        }
    }
}

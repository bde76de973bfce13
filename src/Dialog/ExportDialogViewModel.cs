/*
 * Backs the export dialog. On construction it loads the bundled block list, turns each name into
 * readable text and preselects the entry matching the given block id. Confirm closes the dialog
 * with Yes and cancel closes it with Cancel. The chosen entry is read back through
 * SelectedBlockType as an index into BlockIds.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.WindowsAPICodePack.Dialogs;
using Creative.MinecraftScan.Properties;
using Creative.MinecraftScan.Utils;
using Creative.MinecraftScan.Model;

namespace Creative.MinecraftScan.Dialog
{
    public class ExportDialogViewModel : DialogViewModelBase
    {
        public ExportDialogViewModel(string blockId)
        {
            PopulateBlockIds(blockId);
            this.YesCommand = new RelayCommand<object>( OnYesClicked );
            this.CancelCommand = new RelayCommand<object>( OnNoClicked );
            this.Title = Resources.ExportButtonText;
            this.ConfirmButtonText = Resources.ExportButtonText;
            if (this.Title != null)
                this.HasTitle = true;
        }

        /// <summary>
        /// Blank lines in the resource are skipped, and each name has underscores replaced by
        /// spaces and its first letter raised, so "oak_planks" becomes "Oak planks".
        /// </summary>
        private void PopulateBlockIds(string blockId)
        {
            LinkedList<string> blockIdList = new LinkedList<string>();
            foreach (var blockIdLine in BundledResources.ReadResourceLines(Constants.BlocksResourceFilename))
            {
                if( string.IsNullOrEmpty( blockIdLine ) )
                    continue;

                string description = blockIdLine.Replace('_', ' ').FirstToUpper();
                blockIdList.AddLast(description);
            }

            this.BlockIds = blockIdList.ToArray();
            this.RaisePropertyChanged(() => this.BlockIds);

            // The given id goes through the same transform so it can match a list entry; an id not
            // in the list gives -1, and a null id throws.
            this.SelectedBlockType = BlockIds.ToList()
                .IndexOf(blockId.Replace('_', ' ').FirstToUpper());
            this.RaisePropertyChanged(() => this.SelectedBlockType);

        }

        void OnYesClicked(object parameter)
        {
            this.CloseDialogWithResult( parameter as Window, DialogResult.Yes );
        }

        void OnNoClicked(object parameter)
        {
            this.CloseDialogWithResult( parameter as Window, DialogResult.Cancel );
        }

        public string ConfirmButtonText { get; set; }
        public string[] BlockIds { get; set; }
        public int SelectedBlockType { get; set; }

        public RelayCommand<object> YesCommand { get; set; }
        public RelayCommand<object> CancelCommand { get; set; }
    }

    public static class StringExtension
    {
        /// <summary>
        /// Null or empty input gives an empty string; only the first character changes case and the
        /// rest stays as it is.
        /// </summary>
        public static string FirstToUpper(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            char[] letters = s.ToCharArray();
            letters[0] = char.ToUpper(letters[0]);
            return new string(letters);
        }
    }
}

/*
 * Backs the dialog that creates a project or saves one under a new name. The user types a name and
 * picks an existing folder through a folder picker. When creating, the user also chooses a scan
 * mode, voxel size and gap closing. The confirm command checks the name, then the folder, and
 * keeps the dialog open with an error flag raised until both pass; editing either value clears its
 * error flags again.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.IO;
using System.Windows;
using Creative.MinecraftScan.Properties;
using Creative.MinecraftScan.Utils;

namespace Creative.MinecraftScan.Dialog
{
    public class ProjectDialogViewModel : DialogViewModelBase
    {
        /// <summary>
        /// With isSaveAs true the header and button read as saving and the settings section is
        /// hidden; otherwise they read as creating and it is shown.
        /// </summary>
        public ProjectDialogViewModel(bool isSaveAs = false)
        {
            this.YesCommand = new RelayCommand<object>(OnYesClicked);
            this.CancelCommand = new RelayCommand<object>(OnNoClicked);

            this.ShowSettings = !isSaveAs;

            if (isSaveAs)
            {
                this.Title = Resources.SaveAsNewProjectHeader;
                this.ConfirmButtonText = Resources.DialogSaveButtonText;
            }
            else
            {
                this.Title = Resources.CreateProjectHeader;
                this.ConfirmButtonText = Resources.DialogCreateButtonText;
            }

            if (this.Title != null)
                this.HasTitle = true;

            this.SelectFolderCommand = new RelayCommand(SelectFolderClicked);
        }

        /// <summary>
        /// SelectedMode is an index into this array, so its default 0 means "Head" and the order of
        /// entries matters.
        /// </summary>
        public string[] Modes { get; set; } = new string[]
        {
            "Head",
            "Full",
            "Face",
            "Object",
        };

        /// <summary>
        /// SelectedSize indexes this array, so its default 0 picks Standard.
        /// </summary>
        public VoxelResolution[] Sizes { get; set; } = new VoxelResolution[]
        {
            VoxelResolution.Standard,
            VoxelResolution.Extended,
        };

        public string ConfirmButtonText { get; set; }

        /// <summary>
        /// Backing field for ProjectName; the setter below is what clears the empty-name error.
        /// </summary>
        public string projectName;
        public string ProjectName 
        { 
            get
            {
                return this.projectName;
            }
            set
            {
                this.projectName = value;
                // Any assignment, even an empty one, clears the error; only OnYesClicked sets it
                // back to false.
                this.ProjectNameNotEmpty = true;
                this.RaisePropertyChanged(() => this.ProjectNameNotEmpty);
            }
        }

        public bool ProjectNameNotEmpty { get; set; } = true;

        public string projectLocation;
        public string ProjectLocation 
        { 
            get
            {
                return this.projectLocation;
            }
            set
            {
                // Setting the location clears both the empty and the invalid path errors until the
                // next confirm.
                this.projectLocation = value;
                this.ProjectPathNotEmpty = true;
                this.RaisePropertyChanged(() => this.ProjectPathNotEmpty);
                this.ProjectPathValid = true;
                this.RaisePropertyChanged(() => this.ProjectPathValid);
            }
        }

        public bool ProjectPathValid { get; set; } = true;

        public bool ProjectPathNotEmpty { get; set; } = true;

        public bool ShowSettings { get; set; }
        public bool CloseGaps { get; set; }

        public int SelectedMode { get; set; }
        public int SelectedSize { get; set; }

        public RelayCommand SelectFolderCommand { get; set; }

        public RelayCommand<object> YesCommand { get; set; }
        public RelayCommand<object> CancelCommand { get; set; }

        void SelectFolderClicked()
        {
            // The using declaration disposes the picker when the method returns.
            using var folderDialog = new CommonOpenFileDialog
            {
                IsFolderPicker = true,
            };

            var result = folderDialog.ShowDialog();
            if (result == CommonFileDialogResult.Ok)
            {
                ProjectLocation = folderDialog.FileName;
                // The setter raises changes only for the flags, so the location itself is raised
                // here.
                RaisePropertyChanged(() => ProjectLocation);
            }
        }

        void OnYesClicked(object parameter)
        {
            // The name is checked first and returns early, so folder errors only show once a name
            // is present.
            if( string.IsNullOrEmpty( this.ProjectName ) )
            { 
                this.ProjectNameNotEmpty = false;
                this.RaisePropertyChanged(() => this.ProjectNameNotEmpty);
                return;
            }

            if (string.IsNullOrEmpty( this.ProjectLocation ) )
            {
                this.ProjectPathNotEmpty = false;
                this.RaisePropertyChanged(() => this.ProjectPathNotEmpty);
            }
            else if (Directory.Exists(this.ProjectLocation) == false)
            {
                this.ProjectPathValid = false;
                this.RaisePropertyChanged(() => this.ProjectPathValid);
            }
            else
            { 
                this.CloseDialogWithResult( parameter as Window, DialogResult.Yes );
            }
        }

        void OnNoClicked(object parameter)
        {
            // Cancelling this dialog reports No, not Cancel.
            this.CloseDialogWithResult( parameter as Window, DialogResult.No );
        }
    }
}

/*
 * Runs the main window of a depth-camera scanning app: it streams colour and depth from a camera,
 * turns the finished mesh into voxels, and saves or loads projects as JSON files next to the mesh.
 * Commands are MVVM Light relay commands whose CanExecute predicates mostly read UIState, and
 * UIState has a NoCamera mode that parks other state changes in beforeErrorState. Scanner events
 * arrive on other threads and are marshalled through mainThreadDispatcher before they touch bound
 * properties. Voxel edits go through ExecuteDo and the undo and redo stacks. RealSense capture
 * modules are enumerated to build the device, colour-profile and depth-profile menus, and the
 * chosen profiles feed Scanner.StreamColorDepth when a stream starts.
 */
using Creative.MinecraftScan.Commands;
using Creative.MinecraftScan.Dialog;
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Properties;
using Creative.MinecraftScan.Utils;
using Creative.MinecraftScan.Utils.Help;
using Creative.MinecraftScan.Utils.States;
using Creative.MinecraftScan.Voxelizer;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using HelixToolkit.Wpf;
using Intel.RealSense;
using Intel.RealSense.Scan;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Creative.MinecraftScan.ViewModel
{
    /// <summary>
    /// This class contains properties that the main View can data bind to.
    /// </summary>
    public class MainViewModel : ViewModelBase, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Put in the first slot of the cuids filter of the capture query that PopulateColorMenus
        /// and PopulateDepthMenus each build.
        /// </summary>
        private const int cuidDSV5Input = -2080953776;

        /// <summary>
        /// Each constant is a separate single bit of NotReadyBits. OnScanEvent sets a bit when an
        /// alert reports a problem and clears it on the matching in-range alert, so the mask stays
        /// non-zero while any reported problem is still open. For example, GeometryStructure is 1
        /// &lt;&lt; 5 = 32: setting it on 0 gives 32, and clearing it with &amp; ~32 gives 0 again.
        /// </summary>
        private const ulong GeometryStructure = 1UL << 5;
        private const ulong SkeletonStructure = 1UL << 7;
        private const ulong SkeletonAngle = 1UL << 9;
        private const ulong SkeletonVertical = 1UL << 12;
        private const ulong SkeletonDepthPos = 1UL << 15;
        private const ulong SkeletonFrontalPose = 1UL << 18;
        private const ulong SkeletonSidePose = 1UL << 21;

        UIState uiState;
        /// <summary>
        /// The state to return to once a camera is available. PopulateDeviceMenu and
        /// UpdateDeviceList record it when they enter NoCamera, and UpdateDeviceList writes it back
        /// into uiState when devices appear.
        /// </summary>
        UIState ? beforeErrorState;
        private bool scanning;
        private ManipulationState manipulationState;
        private bool unsavedState;

        #region Public Properties

        public UIState UIState
        {
            get
            {
                return uiState;
            }
            set
            {
                // While NoCamera is showing, a request for any other state is only remembered in
                // beforeErrorState, and no change is raised. The NoCamera screen therefore stays
                // until UpdateDeviceList restores the state. For example, in NoCamera, setting
                // Viewing leaves uiState at NoCamera with beforeErrorState = Viewing. Setting
                // NoCamera again, or any state outside NoCamera, takes effect at once.
                if (uiState == UIState.NoCamera && value != UIState.NoCamera) beforeErrorState = value;
                else
                {
                    uiState = value;
                    RaisePropertyChanged(() => UIState);
                }
            }
        }

        /// <summary>
        /// True from the start of a stream in StartCameraClicked until StopScanner or EndScan.
        /// StopScanner reads it to decide whether the Scanner has to be stopped.
        /// </summary>
        public bool Scanning
        {
            get { return scanning; }
            set
            {
                scanning = value;
                RaisePropertyChanged(() => Scanning);
            }
        }

        public ManipulationState ManipulationState
        {
            get { return manipulationState; }
            set
            {
                manipulationState = value;
                RaisePropertyChanged(() => ManipulationState);
            }
        }

        /// <summary>
        /// ExportModelClicked sets this to false while an export runs and back to true afterwards.
        /// The backing field is the public hasWindowFocus declared further down.
        /// </summary>
        public bool HasWindowFocus
        {
            get
            {
                return hasWindowFocus;
            }
            set
            {
                hasWindowFocus = value;
                RaisePropertyChanged(() => HasWindowFocus);
            }
        }

        /// <summary>
        /// Drives the save prompt in SaveWhileClosing. Voxelizing, model resets and conversions set
        /// it, a successful save clears it, and a failed save sets it again.
        /// </summary>
        public bool UnsavedState
        {
            get
            {
                return unsavedState;
            }
            set
            {
                unsavedState = value;
                RaisePropertyChanged(() => UnsavedState);
            }
        }

        /// <summary>
        /// The full project directory, location plus name. SaveProjectAsync writes only when both
        /// this and CurrentProjectName are non-empty.
        /// </summary>
        public string CurrentProjectFolder { get; set; }

        public string CurrentProjectName { get; set; }

        /// <summary>
        /// The object that gets serialized on save. NewProject creates it, TryLoadProjectFile
        /// replaces it with the deserialized one, and SaveProjectAsNew swaps in a renamed clone.
        /// </summary>
        public Project CurrentProject { get; set; }

        public MeshPreviewModel MeshPreviewModel { get; set; }

        public VoxelPreviewViewModel VoxelPreviewViewModel { get; set; }

        /// <summary>
        /// The three camera properties are bound to the 3D viewport. InitializeCamera sets all
        /// three back to the default view.
        /// </summary>
        private Point3D _cameraPosition;
        public Point3D CameraPosition
        {
            get { return _cameraPosition; }
            set
            {
                _cameraPosition = value;
                RaisePropertyChanged(() => CameraPosition);
            }
        }

        private Vector3D _cameraLookDirection;
        public Vector3D CameraLookDirection
        {
            get { return _cameraLookDirection; }
            set
            {
                _cameraLookDirection = value;
                RaisePropertyChanged(() => CameraLookDirection);
            }
        }

        private Vector3D _cameraUpDirection;
        public Vector3D CameraUpDirection
        {
            get { return _cameraUpDirection; }
            set
            {
                _cameraUpDirection = value;
                RaisePropertyChanged(() => CameraUpDirection);
            }
        }

        /// <summary>
        /// These lists are rebuilt in place by UpdateDeviceList, PopulateColorMenus and
        /// PopulateDepthMenus. Because the list instance stays the same, each rebuild raises
        /// PropertyChanged for its list so the view reads it again.
        /// </summary>
        public List<MenuItem> Devices { get; set; } = new List<MenuItem>();
        public List<MenuItem> ColorProfiles { get; set; } = new List<MenuItem>();
        public List<MenuItem> DepthProfiles { get; set; } = new List<MenuItem>();
        public bool DepthCameraManagerAvailable { get; set; }
        /// <summary>
        /// Set only by DeviceClicked. The profile menus and DoRendering read the device from the
        /// checked menu item through GetSelectedDevice instead.
        /// </summary>
        public DeviceInfo SelectedDevice { get; set; }
        /// <summary>
        /// The colour profile in use: the last one listed by PopulateColorMenus, or the one the
        /// user clicked. PopulateDepthMenus compares depth profiles against its maximum frame rate,
        /// so it has to be set before the depth menu is built.
        /// </summary>
        public StreamProfile SelectedColorConfiguration;
        public StreamProfile SelectedDepthConfiguration;

        internal void StopScanner()
        {
            // Stops the Scanner only when a stream is marked as running. A second call finds
            // Scanning false and does nothing.
            if (Scanning)
            {
                Scanner.StopScanning();
                Scanning = false;
            }
        }

        internal async Task TerminateScanner()
        {
            // Cancels the token handed to DoRendering and waits for that task, including its
            // cleanup step. If no stream has started, the token source is null and the method
            // returns at once.
            if (cancellationTokenSource != null)
            {
                Logger.Info("Terminate Scanner");
                cancellationTokenSource.Cancel();
                await renderingTask;
                Logger.Debug("Scanner task stopped");
            }
        }

        private bool maxTrianglesChecked = true;
        public bool MaxTrianglesChecked
        {
            get
            {
                return maxTrianglesChecked;
            }
            set
            {
                maxTrianglesChecked = value;
                RaisePropertyChanged(() => MaxTrianglesChecked);
            }
        }

        private bool maxVerticesChecked = true;
        public bool MaxVerticesChecked
        {
            get
            {
                return maxVerticesChecked;
            }
            set
            {
                maxVerticesChecked = value;
                RaisePropertyChanged(() => MaxVerticesChecked);
            }
        }

        /// <summary>
        /// Read once, together with their Checked flags, MirrorChecked, SolidChecked and
        /// TextureChecked, when DoRendering passes them to Scanner.StreamColorDepth. Changing them
        /// afterwards does not reach the running stream.
        /// </summary>
        public int MaxTriangles { get; set; } = 60000;
        public int MaxVertices { get; set; } = 60000;

        private bool mirrorChecked;
        public bool MirrorChecked
        {
            get
            {
                return mirrorChecked;
            }
            set
            {
                mirrorChecked = value;
                RaisePropertyChanged(() => MirrorChecked);
            }
        }

        /// <summary>
        /// These menus behave like radio groups: each select command checks only the clicked item.
        /// The checked item's Payload is read as the scan-mode string, the VoxelResolution or the
        /// block id.
        /// </summary>
        public MenuItem[] Modes { get; set; }
        public MenuItem[] BlockSizes { get; set; }
        public MenuItem[] BlockIds { get; set; }
        private MinecraftExporter MinecraftExporter { get; set; }
        /// <summary>
        /// startStop switches StartCameraClicked between starting and stopping the stream.
        /// scanReconstruct switches ReconstructClicked between requesting a scan and ending it.
        /// DoRendering sets both back to true when a stream ends.
        /// </summary>
        private bool startStop = true;
        private bool scanReconstruct = true;

        public bool ControlsEnabled { get; set; } = true;

        //options
        private bool textureChecked = true;
        public bool TextureChecked
        {
            get { return textureChecked; }
            set
            {
                textureChecked = value;
                RaisePropertyChanged(() => TextureChecked);
            }
        }

        /// <summary>
        /// EnableControls turns this off, together with ControlsEnabled, while a stream runs.
        /// </summary>
        public bool SolidEnabled { get; set; } = true;

        /// <summary>
        /// Passed to the scanner as its solid flag, and saved in the project as CloseGaps.
        /// </summary>
        private bool solidChecked;
        public bool SolidChecked
        {
            get { return solidChecked; }
            set
            {
                solidChecked = value;
                RaisePropertyChanged(() => SolidChecked);
            }
        }

        /// <summary>
        /// Created in the constructor, which also subscribes to its five events.
        /// </summary>
        private Scanner Scanner;
        /// <summary>
        /// The mesh file that Revoxelize reads again. It is set when the scanner reports a model
        /// and when a loaded project contains a mesh.
        /// </summary>
        private string lastScannedFile;

        /// <summary>
        /// SetButtonState flips this with each scanner phase. The setter also prompts the view to
        /// query StartCameraCommand again.
        /// </summary>
        private bool scanOffline = true;
        public bool ScanOffline
        {
            get { return scanOffline; }
            set
            {
                scanOffline = value;
                StartCameraCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(() => ScanOffline);
            }
        }

        private bool scanPrepare;

        public string StatusMsg { get; set; }
        public string InstructionsMsg { get; set; }
        public string ProgressMsg { get; set; }
        public double ProgressValue { get; set; }

        /// <summary>
        /// The setter also prompts the view to query ReconstructCommand again.
        /// </summary>
        public bool ScanPrepare
        {
            get { return scanPrepare; }
            set
            {
                scanPrepare = value;
                ReconstructCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(() => ScanPrepare);
            }
        }

        private bool scanOnline;

        public bool ScanOnline
        {
            get { return scanOnline; }
            set
            {
                scanOnline = value;
                RaisePropertyChanged(() => ScanOnline);
            }
        }

        private bool isScanReady;
        public bool IsScanReady
        {
            get { return isScanReady; }
            set
            {
                isScanReady = value;
                RaisePropertyChanged(() => IsScanReady);
            }
        }

        /// <summary>
        /// Holds the bits described with GeometryStructure. DoRendering starts each stream with
        /// only GeometryStructure set.
        /// </summary>
        private ulong notReadyBits;
        public ulong NotReadyBits
        {
            get { return notReadyBits; }
            set { notReadyBits = value; RaisePropertyChanged(() => NotReadyBits); }
        }

        /// <summary>
        /// SaveWhileClosing sets this once closing may go ahead. OnAppCloseByEvent then lets the
        /// next close through instead of cancelling it.
        /// </summary>
        private bool closeConfirmed;

        #endregion Public Properties

        #region Public Commands

        /// <summary>
        /// Each command's CanExecute predicate is evaluated when the view asks, so it reflects
        /// UIState at that moment. The trailing false passed to each RelayCommand is MVVM Light's
        /// keepTargetAlive argument.
        /// </summary>
        public RelayCommand StartCameraCommand { get; set; }

        public RelayCommand ReconstructCommand { get; set; }

        public RelayCommand ExportModelCommand { get; set; }

        public RelayCommand UndoCommand { get; set; }

        public RelayCommand RedoCommand { get; set; }

        public RelayCommand<object> SelectModeCommand { get; set; }
        public RelayCommand<object> SelectBlockSizeCommand { get; set; }
        public RelayCommand<object> SelectBlockTypeCommand { get; set; }
        public RelayCommand ResetCameraCommand { get; set; }
        public RelayCommand ShowHelpCommand { get; set; }
        public RelayCommand ShowAboutCommand { get; set; }
        public RelayCommand ShowWindowsUpdateCommand { get; set; }
        public RelayCommand ShowIntelWebsiteCommand { get; set; }
        public RelayCommand<object> NewProjectCommand { get; set; }
        public RelayCommand LoadProjectCommand { get; set; }
        public RelayCommand SaveProjectCommand { get; set; }
        public RelayCommand SaveProjectAsNewCommand { get; set; }
        public RelayCommand<System.ComponentModel.CancelEventArgs> AppCloseCommand { get; set; }
        public RelayCommand<System.ComponentModel.CancelEventArgs> AppCloseByEventCommand { get; set; }
        public RelayCommand ConvertCommand { get; set; }
        public RelayCommand DeleteCommand { get; set; }
        public RelayCommand ResetModelCommand { get; set; }
        #endregion

        #region Stream Commands

        /// <summary>
        /// The latest camera frame. OnImageReady replaces it on the UI thread and disposes the
        /// previous bitmap.
        /// </summary>
        public Bitmap ColorBitmap { get; set; }
        #endregion Public Commands

        /// <summary>
        /// Captured when the view model is constructed. Scanner callbacks and Task.Run bodies use
        /// it to run property changes on that thread.
        /// </summary>
        protected readonly Dispatcher mainThreadDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;


        #region Constructors

        /// <summary>
        /// ExecuteDo pushes onto undoStack and clears redoStack. ExecuteUndo and ExecuteRedo each
        /// move one command between the stacks, so a command sits on at most one stack.
        /// </summary>
        public Stack<Commands.ICommand> undoStack = new Stack<Commands.ICommand>();

        public Stack<Commands.ICommand> redoStack = new Stack<Commands.ICommand>();
        public bool hasWindowFocus = true;
        /// <summary>
        /// Capture modules kept alive so that their device-list events keep arriving.
        /// QueryForDepthCameraManager appends to this list, and Dispose releases every module in
        /// it.
        /// </summary>
        List<Capture> CaptureModules = new List<Capture>();
        private ScannerState buttonState = ScannerState.StreamingStopped;
        /// <summary>
        /// Frame pixels of exactly this grey, RGB 192,192,192, are made transparent in
        /// OnImageReady.
        /// </summary>
        private Color backgroundColor = Color.FromArgb(192, 192, 192);
        /// <summary>
        /// The instruction messages currently raised, in the order they were added. The newest one
        /// still present is displayed, and no message appears twice.
        /// </summary>
        private List<string> Messages = new List<string>();

        /// <summary>
        /// Initializes a new instance of the VM class.
        /// </summary>
        public MainViewModel()
        {
            // The order below matters. The select commands must exist before the Populate methods
            // hand them to menu items, and VoxelPreviewViewModel must exist before
            // PopulateBlockSizes writes its VoxelResolution.
            Logger.Info("Initializing vm");

            // Set before PopulateDeviceMenu, so that if no camera manager is found,
            // beforeErrorState records Initial.
            UIState = UIState.Initial;

            // Enabled while viewing or scanning, because this one command both starts and stops
            // the stream (see startStop).
            StartCameraCommand = new RelayCommand(StartCameraClicked,
                () => UIState == UIState.Viewing || UIState == UIState.Scanning, false);

            // Has no CanExecute predicate, so it is always enabled.
            ReconstructCommand = new RelayCommand(ReconstructClicked, false);

            // Export also needs at least one voxel.
            ExportModelCommand = new RelayCommand(ExportModelClicked, () => UIState == UIState.Viewing && VoxelPreviewViewModel.Voxels.Count > 0, false);

            UndoCommand = new RelayCommand(ExecuteUndo, () => undoStack.Count > 0, false);

            RedoCommand = new RelayCommand(ExecuteRedo, () => redoStack.Count > 0, false);

            SelectModeCommand = new RelayCommand<object>((obj) =>
            {
                Modes.ToList().ForEach(e => e.IsChecked = e == obj);
            }, (o) => UIState == UIState.Viewing, false);

            SelectBlockSizeCommand = new RelayCommand<object>(UpdateVoxelResolution, (o) => UIState == UIState.Viewing, false);

            SelectBlockTypeCommand = new RelayCommand<object>((obj) =>
            {
                BlockIds.ToList().ForEach(e => e.IsChecked = e == obj);
            }, (o) => UIState == UIState.Viewing, false);

            ShowHelpCommand = new RelayCommand(ShowHelp, false);

            ShowIntelWebsiteCommand = new RelayCommand(ShowIntelWebsite, false);

            ShowWindowsUpdateCommand = new RelayCommand(ShowWindowsUpdate, false);

            ShowAboutCommand = new RelayCommand(ShowAbout, false);

            // Blocked in NoCamera and while a mesh is being saved or voxelized.
            NewProjectCommand = new RelayCommand<object>(NewProject, (o) => UIState != UIState.NoCamera && UIState != UIState.SavingMesh && UIState != UIState.Voxelizing, false);

            SaveProjectCommand = new RelayCommand(SaveProject, () => UIState == UIState.Viewing, false);

            LoadProjectCommand = new RelayCommand(LoadProject, () => UIState == UIState.Viewing || UIState == UIState.Initial, false);

            // Also needs a project name, which only NewProject and project loading set.
            SaveProjectAsNewCommand = new RelayCommand(SaveProjectAsNew, () => UIState == UIState.Viewing && CurrentProjectName != null, false);

            AppCloseCommand = new RelayCommand<CancelEventArgs>(OnAppClose, false);

            AppCloseByEventCommand = new RelayCommand<CancelEventArgs>(OnAppCloseByEvent, false);

            ConvertCommand = new RelayCommand(Convert, false);

            // Needs at least one selected voxel.
            DeleteCommand = new RelayCommand(DeleteVoxels, () => UIState == UIState.Viewing && VoxelPreviewViewModel.Voxels.Count > 0 && VoxelPreviewViewModel.Voxels.Any(v => v.IsSelected), false);

            // Enabled when the loaded mesh has voxel edits, or when the mesh transform differs
            // from identity.
            ResetModelCommand = new RelayCommand(ResetModel, () => UIState == UIState.Viewing && ((VoxelPreviewViewModel.IsDirty && MeshPreviewModel.ModelMesh != null) || MeshPreviewModel.GetCurrentTransformation() != Matrix3D.Identity), false);

            // May switch to NoCamera and start a background loop that waits for a camera manager.
            PopulateDeviceMenu();

            SetButtonState(ScannerState.StreamingStopped);

            PopulateModes();

            PopulateBlockIds();

            VoxelPreviewViewModel = new VoxelPreviewViewModel();
            RaisePropertyChanged(() => VoxelPreviewViewModel);

            MeshPreviewModel = new MeshPreviewModel();
            RaisePropertyChanged(() => MeshPreviewModel);

            PopulateBlockSizes();

            InitializeCamera();

            // Reuses InitializeCamera, so a reset returns the viewport to the start-up view.
            ResetCameraCommand = new RelayCommand(InitializeCamera, () => UIState == UIState.Viewing, false);

            MinecraftExporter = new MinecraftExporter();
            MinecraftExporter.OnExportStatusChanged += OnExportStatusChanged;

            Logger.Debug("Initialize Scanner");
            // Every handler subscribed here reads MeshPreviewModel or VoxelPreviewViewModel or
            // calls into them, so both must exist before the Scanner is hooked up.
            Scanner = new Scanner();
            Scanner.OnModelReadyHandler += OnModelReadyHandler;
            Scanner.OnScanEventHandler += OnScanEvent;
            Scanner.OnImageReadyHandler += OnImageReady;
            Scanner.OnScannerStateChangedHandler += OnScannerStateChangedHandler;
            Scanner.OnStatusUpdateHandler += OnStatusUpdate;

            // The first command-line argument ending in the project extension is loaded at
            // start-up, and a missing file is ignored. TryLoadProjectFile is async void, so the
            // constructor returns while loading continues.
            var args = Environment.GetCommandLineArgs();
            if (args.Any(e => e.EndsWith(Constants.ProjectFileEnding)))
            {
                var file = args.FirstOrDefault(e => e.EndsWith(Constants.ProjectFileEnding));
                Logger.Info(string.Format("Load project file at start up: {0}", file));
                if (File.Exists(file))
                {
                    TryLoadProjectFile(file);
                }
            }

            Logger.Debug("vm initialized");
        }

        private void OnExportStatusChanged(bool exporting, double progress)
        {
            // The exporter may report from a worker thread, so the state change runs on the UI
            // thread. Progress is a fraction: 0.42 shows "Exporting...42%".
            mainThreadDispatcher.Invoke(() =>
            {
                if (exporting)
                {
                    UIState = UIState.Exporting;
                    ShowStatusProgress("Exporting...{0}%", progress);
                }
                else
                {
                    UIState = UIState.Viewing;
                    ShowStatusProgress(string.Empty, 0);
                }
            });
        }

        private void ShowStatusProgress(string message, double progress = 0)
        {
            // message is a format string whose {0} receives the whole-number percentage, and
            // progress is a fraction from 0 to 1. For example, 0.375 gives ProgressValue 37.5 and
            // text showing 37. Any other braces in message would make string.Format throw. Invoke
            // blocks the caller until the UI thread has applied the values.
            mainThreadDispatcher.Invoke(() =>
            {
                ProgressMsg = string.Format(message, (int)(progress * 100));
                ProgressValue = progress * 100;
                RaisePropertyChanged(() => ProgressValue);
                RaisePropertyChanged(() => ProgressMsg);
            });
        }

        private async void OnAppCloseByEvent(CancelEventArgs e)
        {
            // After DoClose finishes, closeConfirmed is true and the window is closed again. This
            // check lets that second close go through instead of cancelling it and opening the save
            // prompt again.
            if (!closeConfirmed)
            {
                e.Cancel = true;
                // Let the Closing handler return first: WPF refuses a Close while the window is closing.
                await Task.Yield();
                await DoClose();
            }
        }

        private async void OnAppClose(CancelEventArgs e)
        {
            // Cancels the event when one is passed, then runs the same save-and-close sequence as
            // a close from the window.
            if (e != null) e.Cancel = true;
            await DoClose();
        }

        private async Task DoClose()
        {
            // Closes only when SaveWhileClosing agrees and a main window exists. User settings are
            // saved and the window's Tag is set to true before Close is called.
            var close = await SaveWhileClosing();

            if (close)
            {
                var win = Application.Current.MainWindow;
                if (win != null)
                {
                    Settings.Default.Save();
                    win.Tag = true;
                    win.Close();
                }
            }
        }

        private async Task<bool> SaveWhileClosing()
        {
            // Choosing Cancel keeps the app open. Choosing No closes without saving. Choosing Yes
            // saves the project, and closing continues only once the save has been written.
            if (VoxelPreviewViewModel.IsDirty || UnsavedState)
            {
                Logger.Debug("Unsaved work, show save reminder");
                DialogResult result = DialogService.OpenDialog(new SimpleMessageDialogViewModel("Do you want to save your work?", MessageBoxButton.YesNoCancel, null), true);
                if (result == DialogResult.Cancel)
                {
                    closeConfirmed = false;
                    return false;
                }
                if (result == DialogResult.Yes)
                {
                    await SaveProjectAsync();
                }
            }

            // Reached on No, on Yes after the save, or when nothing is unsaved. The stream is
            // cancelled and awaited before closeConfirmed allows the close.
            await TerminateScanner();
            closeConfirmed = true;
            return true;
        }

        private void ResetModel()
        {
            // Resetting the transform first means GetCurrentTransformation returns the reset
            // matrix passed to Revoxelize.
            MeshPreviewModel.ResetTransform();
            UnsavedState = true;
            Revoxelize(lastScannedFile, VoxelPreviewViewModel.VoxelResolution, MeshPreviewModel.GetCurrentTransformation());
        }

        private void Convert()
        {
            UnsavedState = true;
            // Voxelizes the last scanned mesh again, using the mesh's current transform and the
            // current block size.
            Revoxelize(lastScannedFile, VoxelPreviewViewModel.VoxelResolution, MeshPreviewModel.GetCurrentTransformation());
        }

        private async void NewProject(object parameter)
        {
            Logger.Debug("Create new project");

            // A running stream is stopped before the project dialog opens.
            if (UIState == UIState.Scanning)
                StopScanner();

            ProjectDialogViewModel vm = new ProjectDialogViewModel(false);
            vm.ProjectName = "New Project";
            // The dialog starts in the last project location if it still exists, otherwise in the
            // user's Documents folder.
            if (Directory.Exists(Settings.Default.LastProjectLocation))
                vm.ProjectLocation = Settings.Default.LastProjectLocation;
            else
                vm.ProjectLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            DialogResult result = DialogService.OpenDialog(vm, true);
            if (result == DialogResult.Yes)
            {
                // The project folder is location plus name. It is not created here;
                // SaveProjectAsync creates it on the first save.
                var projectDir = Path.Combine(vm.ProjectLocation, vm.ProjectName);

                CurrentProjectFolder = projectDir;
                CurrentProjectName = vm.ProjectName;

                // Checks the mode item whose string Payload equals the mode picked in the dialog.
                Modes.ToList().ForEach(e => e.IsChecked = ((string)e.Payload) == vm.Modes[vm.SelectedMode]);
                SolidChecked = vm.CloseGaps;

                UpdateVoxelResolution(vm.Sizes[vm.SelectedSize]);

                UIState = UIState.Viewing;

                Settings.Default.LastProjectLocation = vm.ProjectLocation;
                Settings.Default.Save();
                CurrentProject = new Project() { Name = CurrentProjectName };
                CurrentProject.ScanMode = vm.Modes[vm.SelectedMode];
                CurrentProject.CloseGaps = SolidChecked;
                CurrentProject.VoxelSize = vm.Sizes[vm.SelectedSize];

                // Clears the voxels and the mesh and resets the view, so the new project starts
                // empty.
                await ResetScanner();
                Logger.Debug("Project created");
            }
        }

        private async void SaveProjectAsNew()
        {
            Logger.Debug("Save copy of current project");

            var vm = new ProjectDialogViewModel(true);
            vm.ProjectName = CurrentProjectName;
            // The dialog opens in the parent of the current project folder, because that folder is
            // location plus name: for example, Projects\Head gives Projects. A root folder has no
            // parent, so the folder itself is used.
            var currentProjectLocation = new DirectoryInfo(CurrentProjectFolder).Parent?.FullName ?? CurrentProjectFolder;
            if (Directory.Exists(currentProjectLocation))
                vm.ProjectLocation = currentProjectLocation;
            else if (Directory.Exists(Settings.Default.LastProjectLocation))
                vm.ProjectLocation = Settings.Default.LastProjectLocation;
            else
                vm.ProjectLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            DialogResult result = DialogService.OpenDialog(vm, true);
            if (result == DialogResult.Yes)
            {
                var projectDir = Path.Combine(vm.ProjectLocation, vm.ProjectName);

                CurrentProjectFolder = projectDir;
                CurrentProjectName = vm.ProjectName;

                Settings.Default.LastProjectLocation = vm.ProjectLocation;
                Settings.Default.Save();

                // CurrentProject is replaced with a clone carrying the new name before the save,
                // so the new file names the new project and the object saved under the old name
                // stays untouched.
                CurrentProject = (Project)CurrentProject.Clone();
                CurrentProject.Name = CurrentProjectName;

                await SaveProjectAsync();
                UIState = UIState.Viewing;
            }
        }

        private async void SaveProject()
        {
            await SaveProjectAsync();
        }

        private async Task SaveProjectAsync()
        {
            // Does nothing until a project has been created or loaded, since both values must be
            // non-empty.
            if (!string.IsNullOrEmpty(CurrentProjectName) && !string.IsNullOrEmpty(CurrentProjectFolder))
            {
                Logger.Info(string.Format("Save project {0} in {1}", CurrentProjectName, CurrentProjectFolder));
                UIState = UIState.Saving;
                ShowStatusProgress("Saving...");

                try
                {
                    // Folder creation, file copying and writing run on a thread-pool thread, while
                    // the UI shows the Saving state.
                    await Task.Run(async () =>
                    {
                        if (!Directory.Exists(CurrentProjectFolder))
                        {
                            Directory.CreateDirectory(CurrentProjectFolder);
                        }
                        // The folder comparison is an exact, case-sensitive string match. When the
                        // current mesh file lies in another directory, the project folder's old
                        // mesh files are removed and the temporary files are copied in. A mesh
                        // that already lives in the folder is left alone.
                        var fileInfo = new FileInfo(MeshPreviewModel.GetMeshFileName());
                        if(!fileInfo.DirectoryName.Equals(CurrentProjectFolder)) {
                            MeshPreviewModel.CleanUpMeshFiles(CurrentProjectFolder);
                            MeshPreviewModel.CopyTempFilesToDirectory(CurrentProjectFolder);
                        }

                        UnsavedState = false;

                        // Project fields are read from the models on the UI thread, and the same
                        // CurrentProject instance comes back for serialization.
                        var project = await mainThreadDispatcher.InvokeAsync(() =>
                        {
                            CurrentProject.Rotation = MeshPreviewModel.GetEulerAngles();
                            CurrentProject.Scale = MeshPreviewModel.GetScale();
                            CurrentProject.Translate = MeshPreviewModel.GetTranslation();
                            CurrentProject.Voxels = VoxelPreviewViewModel.Voxels;
                            // The block size falls back to Standard when no block-size item is
                            // checked. The scan mode falls back to the first mode's payload when
                            // the checked payload is not a string.
                            CurrentProject.VoxelSize = BlockSizes.FirstOrDefault(e => e.IsChecked)?.Payload is VoxelResolution size ? size : VoxelResolution.Standard;
                            CurrentProject.ScanMode = (Modes.FirstOrDefault(e => e.IsChecked).Payload as string) ?? (string)Modes.First().Payload;
                            CurrentProject.CloseGaps = SolidChecked;
                            return CurrentProject;
                        });

                        // Serialized with Json.NET's default settings. File.WriteAllText replaces
                        // any existing file of the same name.
                        var json = JsonConvert.SerializeObject(project);

                        File.WriteAllText(Path.Combine(CurrentProjectFolder, CurrentProjectName + Constants.ProjectFileEnding), json);

                        Logger.Debug(string.Format("Converted to json, saved to file {0}", Path.Combine(CurrentProjectFolder, CurrentProjectName + Constants.ProjectFileEnding)));
                    });
                }
                catch (Exception e)
                {
                    // A failed write is reported and the work stays marked as unsaved.
                    Logger.Error(string.Format("Error while saving project: {0}", e));
                    DialogService.OpenDialog(new SimpleMessageDialogViewModel($"Error while saving the project.\n{e.Message}", MessageBoxButton.OK, "Save Error"), true);
                    UnsavedState = true;
                }

                // Runs after both success and failure, so the app always returns to Viewing and
                // the progress text is cleared.
                UIState = UIState.Viewing;
                ShowStatusProgress(string.Empty);
            }
        }

        private async void LoadProject()
        {
            Logger.Debug("Load project");
            OpenFileDialog project_dialog = new OpenFileDialog();
            // The file dialog starts in the current project folder, then the last project
            // location, then Documents, taking the first that exists.
            if (!string.IsNullOrEmpty(CurrentProjectFolder) && Directory.Exists(CurrentProjectFolder))
                project_dialog.InitialDirectory = CurrentProjectFolder;
            else if (!string.IsNullOrEmpty(Settings.Default.LastProjectLocation) && Directory.Exists(Settings.Default.LastProjectLocation))
                project_dialog.InitialDirectory = Settings.Default.LastProjectLocation;
            else
                project_dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            project_dialog.Filter = "Block Creator Project| *.bcproj";
            project_dialog.CheckPathExists = true;
            bool? result = project_dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                // The current model is cleared before the file is read, so it is gone even if
                // loading then fails.
                await ResetScanner();
                string selectedFile = project_dialog.FileName;
                TryLoadProjectFile(selectedFile);
            }
        }

        private async void TryLoadProjectFile(string selectedFile)
        {
            Logger.Debug("Try Load Project File");
            UIState = UIState.Loading;
            ShowStatusProgress("Loading...");
            Project project;
            try
            {
                // Reading and deserializing run on a thread-pool thread. The same step sets the
                // project name and folder and stores the folder's parent as the last project
                // location.
                project = await Task.Run(() =>
                {
                    var info = new FileInfo(selectedFile);
                    var json = File.ReadAllText(selectedFile);
                    var loadedProject = JsonConvert.DeserializeObject<Project>(json);
                    CurrentProjectName = loadedProject.Name;
                    CurrentProjectFolder = info.Directory.FullName;
                    Settings.Default.LastProjectLocation = new DirectoryInfo(CurrentProjectFolder).Parent?.FullName ?? CurrentProjectFolder;
                    Settings.Default.Save();
                    return loadedProject;
                });
            }
            catch (Exception e)
            {
                // An unreadable or corrupt file is reported and loading stops.
                Logger.Error(string.Format("Error while loading project {0}: {1}", selectedFile, e));
                DialogService.OpenDialog(new SimpleMessageDialogViewModel($"Error while loading the project.\n{e.Message}", MessageBoxButton.OK, "Load Error"), true);
                ShowStatusProgress(string.Empty);
                UIState = UIState.Viewing;
                return;
            }

            Logger.Debug(string.Format("Project loaded: {0}", project.Name));

            // The mesh file name inside the folder comes from GetExportName. Without that file,
            // the voxels stored in the project are not shown; only the mode, the close-gaps flag
            // and the size are applied.
            var meshFileName = Path.Combine(CurrentProjectFolder, MeshPreviewModel.GetExportName());
            if (File.Exists(meshFileName))
            {
                // The mesh is copied to the temporary directory, and that copy is what gets viewed
                // and later voxelized again.
                meshFileName = MeshPreviewModel.CopyFilesToTempDirectory(meshFileName);
                MeshPreviewModel.ViewScannedModel(meshFileName, 16);
                lastScannedFile = meshFileName;
                Logger.Debug(string.Format("Meshfile loaded: {0}", meshFileName));
                MeshPreviewModel.SetScale(project.Scale);
                // The stored Euler angles, written by GetEulerAngles on save, are applied as three
                // rotations about X, Y and Z, in that order.
                MeshPreviewModel.SetAxisRotation(new AxisAngleRotation3D(new Vector3D(1, 0, 0), project.Rotation.X));
                MeshPreviewModel.SetAxisRotation(new AxisAngleRotation3D(new Vector3D(0, 1, 0), project.Rotation.Y));
                MeshPreviewModel.SetAxisRotation(new AxisAngleRotation3D(new Vector3D(0, 0, 1), project.Rotation.Z));
                MeshPreviewModel.SetTranslation(project.Translate);

                VoxelPreviewViewModel.Clear();
                VoxelPreviewViewModel.AddVoxels(project.Voxels);
                Logger.Debug(string.Format("Voxels loaded: {0}", project.Voxels.Count));
                if (project.Voxels.Count > 0)
                {
                    // The size stored with the first voxel is applied, and then the call below
                    // overrides it with project.VoxelSize.
                    UpdateVoxelResolution(project.Voxels.First().VoxelSize);
                }
            }

            CurrentProject = project;
            SolidChecked = project.CloseGaps;
            // The mode is matched by payload equality. A mode not present in Modes leaves nothing
            // checked, so the first mode is checked instead.
            Modes.ToList().ForEach(e => e.IsChecked = e.Payload.Equals(project.ScanMode));
            if (!Modes.Any(e => e.IsChecked))
            {
                Modes.First().IsChecked = true;
            }
            UpdateVoxelResolution(project.VoxelSize);

            ShowStatusProgress(string.Empty);
            UIState = UIState.Viewing;
            Logger.Debug("Project loaded");
        }

        private void ShowIntelWebsite()
        {
            // Process.Start with a single string hands the target from Constants to the shell's
            // default handler.
            Process.Start(Constants.IntelDepthCameraManagerDownloadSite);
        }


        private void ShowWindowsUpdate()
        {
            Process.Start(Constants.WindowsSettingsPage);
        }

        private void ShowHelp()
        {
            Help.GetHelp(null);
        }

        private void ShowAbout()
        {
            AboutDialogViewModel vm = new AboutDialogViewModel();
            DialogService.OpenDialog(vm, true);
        }

        private void UpdateVoxelResolution(object obj)
        {
            Logger.Debug("Update voxel resolution");
            // This is the menu path. When a mesh is loaded, the model is voxelized again at the
            // new size first. If the user declines to discard edits, the previous resolution
            // stays. For example, with Standard checked, choosing Extended and then declining
            // leaves Standard checked. Without a mesh, only the menu and the resolution change.
            if (obj is MenuItem item && item.Payload is VoxelResolution blocksize)
            {
                var before = VoxelPreviewViewModel.VoxelResolution;
                if (MeshPreviewModel.ModelMesh != null)
                {
                    if (!Revoxelize(lastScannedFile, blocksize, MeshPreviewModel.GetCurrentTransformation()))
                    {
                        VoxelPreviewViewModel.VoxelResolution = before;
                        blocksize = before;
                    }
                }
                UpdateVoxelResolution(blocksize);
            }
        }

        private void UpdateVoxelResolution(VoxelResolution blocksize)
        {
            // Checks the item whose payload equals blocksize. If none matches, the first item is
            // checked, so one item ends up checked and VoxelResolution follows it.
            BlockSizes.ToList().ForEach(e => e.IsChecked = ((VoxelResolution)e.Payload) == blocksize);
            if (!BlockSizes.Any(e => e.IsChecked))
            {
                BlockSizes.ToList().First().IsChecked = true;
            }
            VoxelPreviewViewModel.VoxelResolution = (VoxelResolution)BlockSizes.ToList().FirstOrDefault(e => e.IsChecked).Payload;
        }

        private bool Revoxelize(string lastScannedFile, VoxelResolution blocksize, Matrix3D transform)
        {
            Logger.Info(string.Format("Revoxelize from file: {0}", lastScannedFile));
            // Returns false only when the user declines to discard edits. Otherwise it clears the
            // voxels, starts voxelizing on a thread-pool thread, and returns true before
            // voxelizing finishes. Errors are only logged, and UIState returns to Viewing either
            // way.
            if (VoxelPreviewViewModel.IsDirty)
            {
                DialogResult result = DialogService.OpenDialog(new SimpleMessageDialogViewModel("This action will discard any changes made to the voxel model. Are you sure you want to proceed?", MessageBoxButton.YesNo, null), true);
                if (result != DialogResult.Yes)
                {
                    return false;
                }
            }

            VoxelPreviewViewModel.Clear();
            UIState = UIState.Voxelizing;
            ShowStatusProgress("Converting...");
            Task.Run(() =>
            {
                try
                {
                    VoxelizeMesh(lastScannedFile, blocksize, "carpet_red.json", transform);
                    UnsavedState = true;
                }
                catch (Exception e)
                {
                    Logger.Error(string.Format("Error while voxelizing: {0}", e));
                }
                UIState = UIState.Viewing;
                ShowStatusProgress(string.Empty);
            });
            return true;
        }

        private void InitializeCamera()
        {
            // The camera sits 50 units back along −Y and 10 up. The look direction (0, 50, −6)
            // added to the position (0, −50, 10) gives (0, 0, 4), the point it aims at.
            CameraPosition = new Point3D(0, -50.0, 10.0);
            CameraLookDirection = new Vector3D(0, 50.0, -6.0);
            CameraUpDirection = new Vector3D(0, 0.6, 0.75);
        }

        private void PopulateModes()
        {
            // NewProject and project files are matched against these payload strings. The first
            // mode is checked by default.
            Modes = new MenuItem[] {
                new MenuItem("Head", "Head", SelectModeCommand),
                new MenuItem("Object","Object", SelectModeCommand),
                new MenuItem("Full","Full", SelectModeCommand),
                new MenuItem("Face","Face", SelectModeCommand)
            };
            Modes[0].IsChecked = true;
        }

        private void PopulateBlockSizes()
        {
            // Writes to VoxelPreviewViewModel, so it must run after that view model exists. The
            // first size is the default.
            BlockSizes = new MenuItem[] {
                new MenuItem("Standard", VoxelResolution.Standard, SelectBlockSizeCommand),
                new MenuItem("Extended", VoxelResolution.Extended, SelectBlockSizeCommand)
            };
            BlockSizes[0].IsChecked = true;
            VoxelPreviewViewModel.VoxelResolution = (VoxelResolution)BlockSizes[0].Payload;
        }

        private void PopulateBlockIds()
        {
            var list = new LinkedList<MenuItem> {};
            // Each non-empty resource line becomes a menu item. The label upper-cases the first
            // letter and turns underscores into spaces, so "stone_brick" is shown as "Stone
            // brick", while the raw line stays the payload. Only the item equal to
            // Constants.DefaultOverwriteBlock starts checked.
            foreach (var item in BundledResources.ReadResourceLines(Constants.BlocksResourceFilename))
            {
                if (string.IsNullOrEmpty(item))
                {
                    continue;
                }
                char[] chars = item.ToCharArray();
                chars[0] = char.ToUpper(chars[0]);
                string charString = new string(chars);
                list.AddLast(new MenuItem(charString.Replace('_', ' '), item, SelectBlockTypeCommand) { IsChecked = item.Equals(Constants.DefaultOverwriteBlock) });
            }
            BlockIds = list.ToArray();
        }

        private void OnScannerStateChangedHandler(ScannerState scannerState)
        {
            // Scanner state changes can arrive on the scanner's thread, so the button flags are
            // updated on the UI thread.
            mainThreadDispatcher.Invoke(() =>
            {
                Logger.Debug(string.Format("Scanner state changed: {0}", scannerState));
                SetButtonState(scannerState);
            });
        }

        public void ExecuteDo(Commands.ICommand command)
        {
            // The command is pushed before Do runs, so if Do throws, it stays on the undo stack.
            // Clearing redoStack means redo only replays commands undone since the last new
            // action.
            undoStack.Push(command);
            redoStack.Clear();
            command.Do();
            UndoCommand.RaiseCanExecuteChanged();
            RedoCommand.RaiseCanExecuteChanged();
        }

        public void ExecuteUndo()
        {
            // Each call moves the top command to the other stack and raises CanExecuteChanged on
            // both commands. An empty stack makes the call a no-op.
            if (undoStack.Count <= 0) return;
            Commands.ICommand command = undoStack.Pop();
            redoStack.Push(command);
            command.Undo();
            UndoCommand.RaiseCanExecuteChanged();
            RedoCommand.RaiseCanExecuteChanged();
        }

        public void ExecuteRedo()
        {
            if (redoStack.Count <= 0) return;
            Commands.ICommand command = redoStack.Pop();
            undoStack.Push(command);
            command.Redo();
            UndoCommand.RaiseCanExecuteChanged();
            RedoCommand.RaiseCanExecuteChanged();
        }

        public void ViewScannedModel(string filename)
        {
            // Invoke blocks the caller until the mesh is shown and the Voxelizing state is set, so
            // voxelizing starts only afterwards.
            mainThreadDispatcher.Invoke(() =>
            {
                MeshPreviewModel.ViewScannedModel(filename, 16);
                UIState = UIState.Voxelizing;
                ShowStatusProgress("Converting...");
            });
        }

        private async void ExportModelClicked()
        {
            Logger.Info("Exporting model");
            // The dialog preselects the checked block id, or the default block when none is
            // checked.
            string overwriteObject = (string)BlockIds.FirstOrDefault(e => e.IsChecked)?.Payload ?? Constants.DefaultOverwriteBlock;
            DialogResult res;

            ExportDialogViewModel vm = new ExportDialogViewModel(overwriteObject);
            res = DialogService.OpenDialog(vm, true);
            if (res != DialogResult.Yes) return; //Cancel
            // SelectedBlockType is used as an index into BlockIds, so it must stay within that
            // array's range.
            overwriteObject = (string)BlockIds[vm.SelectedBlockType].Payload;

            HasWindowFocus = false;

            // The export runs on a thread-pool thread, and progress comes back through
            // OnExportStatusChanged. On success, a message is shown in the status bar rather than
            // in a dialog.
            await Task.Run(() =>
            {
                var exported = MinecraftExporter.Export(overwriteObject, VoxelPreviewViewModel.Voxels, VoxelPreviewViewModel.VoxelResolution);
                if (exported) OnStatusUpdate("Block " + overwriteObject + " exported to resource pack.", false);
            });

            HasWindowFocus = true;

            Logger.Info("Done exporting");
        }


        #region Device Menu Management
        private void PopulateDeviceMenu()
        {
            Logger.Info("Query for camera devices");

            Devices.Clear();

            DepthCameraManagerAvailable = QueryForDepthCameraManager();
            RaisePropertyChanged(() => DepthCameraManagerAvailable);

            if (DepthCameraManagerAvailable)
            {
                UpdateDeviceList(CaptureModules);
            }
            else
            {
                // Enters NoCamera unless already there, recording the current state first. A
                // background loop then polls until a camera manager is found.
                if (UIState != UIState.NoCamera)
                {
                    beforeErrorState = UIState;
                    UIState = UIState.NoCamera;
                }
                Task.Run(() => WatchForDCM());
            }
        }

        private bool QueryForDepthCameraManager()
        {
            bool success = false;

            // Goes through the session's video-capture implementations by index until QueryImpl
            // returns null. Entries that fail to create are skipped. Those whose friendly name
            // contains the model string tested below are kept, with a device-list handler
            // attached, and the rest are disposed. Returns true when at least one was kept.
            ImplDesc moduleDesc = new ImplDesc { group = ImplGroup.IMPL_GROUP_SENSOR, subgroup = ImplSubgroup.IMPL_SUBGROUP_VIDEO_CAPTURE };

            for (int idx = 0; ; idx++)
            {
                ImplDesc mdesc = SessionManager.Instance.Session.QueryImpl(moduleDesc, idx);
                if (mdesc == null)
                {
                    break;
                }

                Status sts = SessionManager.Instance.Session.CreateImpl<Capture>(mdesc, out Capture capture);
                if (sts.IsError())
                {
                    continue;
                }
                if (capture == null)
                {
                    continue;
                }

                if (mdesc.friendlyName.ToLower().Contains("sr300"))
                {
                    success = true;
                    CaptureModules.Add(capture);
                    capture.DeviceListChanged += new OnDeviceListChangedDelegate(DeviceListChanged);
                }
                else
                {
                    capture.Dispose();
                }
            }

            return success;
        }

        private async void WatchForDCM()
        {
            Logger.Info("Watch For DCM");
            bool depthCameraManagerAvailable = false;
            // Polls once a second, calling CleanUp on the session before each query. This loop
            // runs through Task.Run and does not use the dispatcher, so the property change and
            // the device list update happen on a thread-pool thread.
            while (!depthCameraManagerAvailable)
            {
                SessionManager.Instance.CleanUp();
                depthCameraManagerAvailable = QueryForDepthCameraManager();
                await Task.Delay(1000);
            }

            DepthCameraManagerAvailable = depthCameraManagerAvailable;
            RaisePropertyChanged(() => DepthCameraManagerAvailable);

            Logger.Info("DCM detected, update devicelist");
            UpdateDeviceList(CaptureModules);
        }

        private void DeviceListChanged(object sender, EventArgs args)
        {
            // Raised by any kept capture module; the whole device list is rebuilt.
            Logger.Info(string.Format("Device list changed, capture modules count: {0}", CaptureModules.Count));
            UpdateDeviceList(CaptureModules);
        }

        private void UpdateDeviceList(IEnumerable<Capture> captureList)
        {
            Logger.Info("Update device list");
            Devices.Clear();
            DeviceInfo dinfo = null;
            foreach (Capture capture in captureList)
            {
                // For each capture module, device indices are read until QueryDeviceInfo returns a
                // status below STATUS_NO_ERROR. Generic devices and every model other than the one
                // tested are skipped.
                for (int device_idx = 0; ; device_idx++)
                {
                    if (capture.QueryDeviceInfo(device_idx, ref dinfo) < Status.STATUS_NO_ERROR)
                    {
                        break;
                    }

                    Logger.Info(string.Format("Device found: {0} model {1}", dinfo.name, dinfo.model));
                    if (dinfo.model == DeviceModel.DEVICE_MODEL_GENERIC)
                    {
                        continue;
                    }
                    if (dinfo.model != DeviceModel.DEVICE_MODEL_SR300)
                    {
                        continue;
                    }
                    MenuItem item = new MenuItem(dinfo.name, dinfo, new RelayCommand<Object>(DeviceClicked, false));
                    Devices.Add(item);
                    Logger.Info(string.Format("Device added: {0} model {1}", dinfo.name, dinfo.model));
                }
            }

            // A remembered state is written to the field directly, because the UIState setter
            // would only store it in beforeErrorState again while in NoCamera. The first device's
            // colour menu is built before its depth menu, because depth filtering reads the
            // selected colour profile.
            if (Devices.Count > 0)
            {
                if (beforeErrorState != null)
                {
                    uiState = beforeErrorState.Value;
                    RaisePropertyChanged(() => UIState);
                }

                Devices[0].IsChecked = true;
                PopulateColorMenus(Devices[0].Payload as DeviceInfo);
                PopulateDepthMenus(Devices[0].Payload as DeviceInfo);
            }
            else if (UIState != UIState.NoCamera)
            {
                Logger.Info("No devices found, go to NoCamera state");
                beforeErrorState = UIState;
                UIState = UIState.NoCamera;
            }
            RaisePropertyChanged(() => Devices);
        }

        public void DeviceClicked(Object sender)
        {
            if (sender is MenuItem item)
            {
                if (item.Payload is DeviceInfo device_item)
                {
                    // Checks only the clicked device, then rebuilds both profile menus for it,
                    // colour first.
                    SelectedDevice = device_item;
                    foreach (MenuItem i in Devices)
                    {
                        i.IsChecked = item == i;
                    }
                    PopulateColorMenus(device_item);
                    PopulateDepthMenus(device_item);
                    Logger.Info(string.Format("Device selected: {0}", SelectedDevice.name));
                    RaisePropertyChanged(() => SelectedDevice);
                }
            }
        }

        private void PopulateColorMenus(DeviceInfo device_item)
        {
            // A temporary SenseManager, Scan3D and VideoModule supply the capture profiles the
            // scanning module supports. A temporary Capture and Device list the camera's colour
            // profiles. Each early return disposes only what was created before it.
            ColorProfiles.Clear();
            DeviceInfo device_info = GetSelectedDevice();
            int profiles_count = 0;
            Logger.Info(string.Format("Initialize color profiles for {0} model: {1}", device_info.name, device_info.model));

            SenseManager sm = SessionManager.Instance.Session.CreateSenseManager();
            if (sm == null) return;
            Logger.Debug("SenseManager loaded");

            Scan3D scan = Scan3D.Activate(sm);
            if (scan == null) { sm.Dispose(); return; }
            Logger.Debug("Scan3D loaded");

            VideoModule module = scan.QueryInstance<VideoModule>();
            if (module == null) { sm.Dispose(); return; }
            Logger.Debug("VideoModule loaded");

            ImplDesc captureQueryDesc = new ImplDesc
            {
                group = ImplGroup.IMPL_GROUP_SENSOR,
                subgroup = ImplSubgroup.IMPL_SUBGROUP_VIDEO_CAPTURE,
                iuid = device_info.duid,
                cuids = { [0] = cuidDSV5Input }
            };

            ImplDesc captureImplDesc = SessionManager.Instance.Session.QueryImpl(captureQueryDesc, 0);

            Status sts = SessionManager.Instance.Session.CreateImpl<Capture>(captureImplDesc, out Capture capture);
            Logger.Debug(string.Format("CreateImpl returned {0}", sts));
            if (sts.IsError()) { module.Dispose(); sm.Dispose(); return; }
            if (capture == null) { module.Dispose(); sm.Dispose(); return; }

            Device device = capture.CreateDevice(device_info.didx);
            DataDesc dataDesc = default(DataDesc);
            if (device != null)
            {
                StreamProfileSet profiles = new StreamProfileSet();
                if (device_info.streams.HasFlag(StreamType.STREAM_TYPE_COLOR))
                {
                    for (int profile_idx = 0; ; profile_idx++)
                    {
                        if (device.QueryStreamProfileSet(StreamType.STREAM_TYPE_COLOR, profile_idx, ref profiles) < Status.STATUS_NO_ERROR)
                        {
                            break;
                        }
                        StreamProfile pinfo = profiles[StreamType.STREAM_TYPE_COLOR];
                        bool match = false;
                        int k = 0;
                        // World-facing cameras are matched against RGB32 profiles, and all other
                        // orientations against RGB24.
                        Intel.RealSense.PixelFormat pixel_format = Intel.RealSense.PixelFormat.PIXEL_FORMAT_RGB32;
                        if (device_info.orientation != DeviceOrientation.DEVICE_ORIENTATION_WORLD_FACING)
                        {
                            pixel_format = Intel.RealSense.PixelFormat.PIXEL_FORMAT_RGB24;
                        }

                        // A device profile counts as matching when some module profile has the
                        // same height, width and maximum frame rate, the pixel format is the one
                        // chosen above, and the profile is not unrectified. The exclusions below
                        // depend only on the device profile and the OS, so every match reaches the
                        // same result.
                        while (module.QueryCaptureProfile(k++, ref dataDesc) >= Status.STATUS_NO_ERROR)
                        {
                            if (pinfo.imageInfo.height == dataDesc.streams.color.sizeMax.height &&
                                pinfo.imageInfo.width == dataDesc.streams.color.sizeMax.width &&
                                pinfo.frameRate.max == dataDesc.streams.color.frameRate.max &&
                                pinfo.imageInfo.format == pixel_format &&
                                ((pinfo.options & StreamOption.STREAM_OPTION_UNRECTIFIED) == 0))
                            {
                                match = true;
                                // Non-world-facing cameras drop 640-wide profiles, and when the OS
                                // reports version 6.1, profiles with a 30 fps maximum are dropped.
                                if (device_info.orientation != DeviceOrientation.DEVICE_ORIENTATION_WORLD_FACING)
                                {
                                    if (pinfo.imageInfo.width == 640)
                                        match = false;
                                }
                                if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1)
                                {
                                    if (pinfo.frameRate.max == 30)
                                        match = false;
                                }
                            }
                        }

                        if (match)
                        {
                            Logger.Debug(string.Format("Found valid color profile:  {0}", ProfileToString(pinfo)));
                            MenuItem item = new MenuItem(ProfileToString(pinfo), pinfo, new RelayCommand<Object>(Color_Item_Click, false));

                            ColorProfiles.Add(item);
                            ++profiles_count;

                        }
                    }
                    RaisePropertyChanged(() => ColorProfiles);
                }
                device.Dispose();
            }
            capture.Dispose();
            Logger.Debug("Release resources");
            module.Dispose();
            sm.Dispose();

            // The last listed profile is preselected: with three matches, index 2 is checked and
            // becomes SelectedColorConfiguration.
            if (profiles_count > 0)
            {
                ColorProfiles[ColorProfiles.Count - 1].IsChecked = true;
                SelectedColorConfiguration = ColorProfiles[ColorProfiles.Count - 1].Payload as StreamProfile;
            }
            Logger.Info(string.Format("Done querying color profiles, found {0}", profiles_count));
        }

        private void Color_Item_Click(Object sender)
        {
            if (!(sender is MenuItem item)) return;
            if (!(item.Payload is StreamProfile profile)) return;
            SelectedColorConfiguration = profile;

            foreach (MenuItem i in ColorProfiles)
                i.IsChecked = sender == i;

            // Depth profiles must share the colour profile's maximum frame rate, so the depth menu
            // is rebuilt for the new choice.
            PopulateDepthMenus(SelectedDevice);
            RaisePropertyChanged(() => ColorProfiles);
            Logger.Debug(string.Format("SelectedColorConfiguration {0}", SelectedColorConfiguration));
        }

        private void PopulateDepthMenus(DeviceInfo device_item)
        {
            // Uses the same temporary setup and disposal order as PopulateColorMenus, but lists
            // depth profiles.
            DepthProfiles.Clear();
            DeviceInfo device_info = GetSelectedDevice();
            Logger.Info(string.Format("Initialize color profiles for {0} model: {1}", device_info.name, device_info.model));

            SenseManager sm = SessionManager.Instance.Session.CreateSenseManager();
            if (sm == null) return;
            Logger.Debug("SenseManager loaded");

            Scan3D scan = Scan3D.Activate(sm);
            if (scan == null) { sm.Dispose(); return; }
            Logger.Debug("Scan3D loaded");

            VideoModule module = scan.QueryInstance<VideoModule>();
            if (module == null) { sm.Dispose(); return; }
            Logger.Debug("VideoModule loaded");

            ImplDesc captureQueryDesc = new ImplDesc
            {
                group = ImplGroup.IMPL_GROUP_SENSOR,
                subgroup = ImplSubgroup.IMPL_SUBGROUP_VIDEO_CAPTURE,
                iuid = device_info.duid,
                cuids = { [0] = cuidDSV5Input }
            };

            ImplDesc captureImplDesc = SessionManager.Instance.Session.QueryImpl(captureQueryDesc, 0);

            Status sts = SessionManager.Instance.Session.CreateImpl<Capture>(captureImplDesc, out Capture capture);
            Logger.Debug(string.Format("CreateImpl returned {0}", sts));
            if (sts.IsError()) { module.Dispose(); sm.Dispose(); return; }
            if (capture == null) { module.Dispose(); sm.Dispose(); return; }

            Device device = capture.CreateDevice(device_info.didx);
            DataDesc dataDesc = default(DataDesc);
            if (device != null)
            {
                StreamProfileSet profiles = new StreamProfileSet();
                StreamProfile color_profile = SelectedColorConfiguration;
                if ((device_info.streams & StreamType.STREAM_TYPE_DEPTH) != 0)
                {
                    for (int profile_idx = 0; ; profile_idx++)
                    {
                        if (device.QueryStreamProfileSet(StreamType.STREAM_TYPE_DEPTH, profile_idx, ref profiles) < Status.STATUS_NO_ERROR)
                        {
                            break;
                        }
                        StreamProfile pinfo = profiles[StreamType.STREAM_TYPE_DEPTH];
                        bool match = false;
                        int k = 0;
                        // A depth profile matches when its size and maximum rate match a supported
                        // capture profile and the selected colour profile has that same maximum
                        // rate. For example, with a colour maximum of 30, a matching 30 fps depth
                        // profile is listed and a 60 fps one is not. With no colour profile
                        // selected, the null-conditional comparison is false, so nothing is
                        // listed.
                        while (module.QueryCaptureProfile(k++, ref dataDesc) >= Status.STATUS_NO_ERROR)
                        {
                            if (pinfo.imageInfo.height == dataDesc.streams.depth.sizeMax.height
                                && pinfo.imageInfo.width == dataDesc.streams.depth.sizeMax.width
                                && pinfo.frameRate.max == dataDesc.streams.depth.frameRate.max
                                && color_profile?.frameRate.max == dataDesc.streams.depth.frameRate.max
                                )
                            {
                                match = true;
                            }
                        }

                        if (match)
                        {
                            // A profile whose options are exactly the depth-confidence flag is
                            // left out of the menu.
                            if (pinfo.options != StreamOption.STREAM_OPTION_DEPTH_CONFIDENCE)
                            {
                                Logger.Debug(string.Format("Found valid depth profile {0}", ProfileToString(pinfo)));
                                MenuItem item = new MenuItem(ProfileToString(pinfo), pinfo, new RelayCommand<Object>(Depth_Item_Click, false));

                                DepthProfiles.Add(item);
                            }
                        }
                    }
                }
                device.Dispose();
            }
            capture.Dispose();
            Logger.Debug("Release resources");
            module.Dispose();
            sm.Dispose();

            // As with colour, the last listed depth profile is preselected.
            if (DepthProfiles.Count > 0)
            {
                DepthProfiles[DepthProfiles.Count - 1].IsChecked = true;
                SelectedDepthConfiguration = DepthProfiles[DepthProfiles.Count - 1].Payload as StreamProfile;
            }
            Logger.Info(string.Format("Done querying depth profiles, found {0}", DepthProfiles.Count));
        }

        private void Depth_Item_Click(Object sender)
        {
            MenuItem item = sender as MenuItem;
            if (item == null) return;
            StreamProfile profile = item.Payload as StreamProfile;
            if (profile == null) return;
            SelectedDepthConfiguration = profile;

            // Checks only the clicked item. Nothing else is rebuilt, because no other menu depends
            // on the depth choice.
            foreach (MenuItem i in DepthProfiles)
                i.IsChecked = item == i;

            RaisePropertyChanged(() => DepthProfiles);
            Logger.Debug(string.Format("SelectedDepthConfiguration {0}", SelectedDepthConfiguration));
        }

        private string ProfileToString(StreamProfile pinfo)
        {
            // Substring(13) removes the "PIXEL_FORMAT_" prefix of the format name, so a format
            // name shorter than 13 characters would throw. Examples: min = max = 30 gives "RGB32
            // 640x480 30", a range 0–60 gives "RGB32 640x480 0-60", and unrectified profiles get a
            // " RAW" suffix.
            string str = pinfo.imageInfo.format.ToString().Substring(13) + " " + pinfo.imageInfo.width + "x" + pinfo.imageInfo.height + " ";
            if (pinfo.frameRate.min != pinfo.frameRate.max)
            {
                str += pinfo.frameRate.min + "-" + pinfo.frameRate.max;
            }
            else
            {
                float rate = pinfo.frameRate.min != 0 ? pinfo.frameRate.min : pinfo.frameRate.max;
                str += rate;
            }
            if (pinfo.options.HasFlag(StreamOption.STREAM_OPTION_UNRECTIFIED)) str += " RAW";
            return str;
        }

        public DeviceInfo GetSelectedDevice()
        {
            // Returns the checked device's payload, or a new empty DeviceInfo when no device is
            // checked.
            foreach (MenuItem item in Devices)
            {
                if (item.IsChecked)
                {
                    return item.Payload as DeviceInfo;
                }
            }
            return new DeviceInfo();
        }
        #endregion Device Menu Management

        public void ReconstructClicked()
        {
            // Each click alternates between two actions: requesting a scan through the Scanner's
            // scan_requested flag, and ending the scan with EndScan. SetScanning(!scanReconstruct)
            // then flips the flag: true becomes false after a request, so the next click ends the
            // scan.
            if (scanReconstruct)
            {
                Logger.Info("Start reconstruct");
                SetButtonState(ScannerState.StartScanningPressed);
                Scanner.scan_requested = true;
            }
            else
            {
                EndScan();
                Logger.Info("Stopped reconstruct");
            }

            SetScanning(!scanReconstruct);
        }

        private void SetScanning(bool enabled)
        {
            scanReconstruct = enabled;
        }

        internal void UpdateStatus(string msg)
        {
            StatusMsg = msg;
            RaisePropertyChanged(() => StatusMsg);
        }

        private void DeleteVoxels()
        {
            // The selected voxels are copied into a list so that the command holds exactly those
            // voxels. Going through ExecuteDo makes the deletion undoable.
            var dv = VoxelPreviewViewModel.Voxels.Where(v => v.IsSelected).ToList();
            if (dv.Count > 0) ExecuteDo(new RemoveSelectedCommand(VoxelPreviewViewModel, dv));
        }

        private async Task ResetScanner()
        {
            Logger.Debug("ResetScanner");
            // Clears the voxels, awaits the mesh reset and restores the default view, in that
            // order.
            VoxelPreviewViewModel.Clear();
            await MeshPreviewModel.ResetMeshModel();
            InitializeCamera();
        }

        internal void EndScan()
        {
            // Asks the Scanner to stop and write its mesh to the path from MeshPreviewModel.
            // UIState stays SavingMesh until OnModelReadyHandler or DoRendering's cleanup sets it
            // back.
            UIState = UIState.SavingMesh;
            ShowStatusProgress("Saving 3D Model...");
            Scanning = false;
            SetButtonState(ScannerState.ScanningEnded);
            Scanner.StopScanning(MeshPreviewModel.GetMeshFileName());
            HideAllMessages();
        }

        private CancellationTokenSource cancellationTokenSource;
        private Task renderingTask;

        public async void StartCameraClicked()
        {
            // If voxels exist, the user must confirm, because the reset below discards them.
            // Declining returns without changing the stream.
            if (VoxelPreviewViewModel.Voxels.Count > 0)
            {
                DialogResult result = DialogService.OpenDialog(new SimpleMessageDialogViewModel("Starting a new scan will reset your current model.This cannot be undone. Are you sure you want to proceed ? ", MessageBoxButton.YesNo, null), true);
                if(result != DialogResult.Yes)
                {
                    Scanning = false;
                    return;
                }
            }

            SetButtonState(ScannerState.WaitingForStart);
            HideAllMessages();
            if (startStop)
            {
                Logger.Debug("Start camera stream requested");
                // Spins on the Scanner's stop flag until it clears. This blocks the calling thread
                // while it waits.
                while (Scanner.stop)
                {
                    Thread.Yield();
                }

                await ResetScanner();

                UIState = UIState.Scanning;
                Scanning = true;
                // Each stream gets its own token source, which TerminateScanner later cancels.
                cancellationTokenSource = new CancellationTokenSource();
                startStop = !startStop;

                Logger.Info("Start streaming");

                // StartNew with an async lambda returns a Task<Task>. Awaiting it yields the inner
                // task once DoRendering reaches its first await, and that inner task is the one
                // TerminateScanner awaits.
                renderingTask = await Task.Factory.StartNew(() => DoRendering(cancellationTokenSource.Token), cancellationTokenSource.Token);
            }
            else
            {
                Logger.Debug("Stop streaming requested");
                StopScanner();
                UIState = UIState.Viewing;
                startStop = !startStop;
            }
        }

        public void SetButtonState(ScannerState state)
        {
            buttonState = state;
            // Each listed phase sets exactly one of ScanOffline, ScanPrepare and ScanOnline to
            // true. Only the last three phases touch IsScanReady. Unlisted phases leave every flag
            // as it was.
            switch (buttonState)
            {
                case ScannerState.StreamingStopped:
                    ScanOffline = true;
                    ScanOnline = false;
                    ScanPrepare = false;
                    break;
                case ScannerState.WaitingForStart:
                    ScanPrepare = true;
                    ScanOffline = false;
                    ScanOnline = false;
                    break;
                case ScannerState.StartCameraPressed:
                    ScanPrepare = true;
                    ScanOffline = false;
                    ScanOnline = false;
                    break;
                case ScannerState.StreamingStarted:
                    ScanOnline = true;
                    ScanPrepare = false;
                    ScanOffline = false;
                    break;
                case ScannerState.ReadyToScan:
                    ScanPrepare = true;
                    ScanOffline = false;
                    ScanOnline = false;
                    break;
                case ScannerState.StartScanningPressed:
                    ScanOnline = true;
                    IsScanReady = false;
                    ScanPrepare = false;
                    ScanOffline = false;
                    break;
                case ScannerState.ScanningStarted:
                    ScanOnline = true;
                    IsScanReady = true;
                    ScanPrepare = false;
                    ScanOffline = false;
                    break;
                case ScannerState.ScanningEnded:
                    ScanOffline = true;
                    IsScanReady = false;
                    ScanPrepare = false;
                    ScanOnline = false;
                    HideAllMessages();
                    break;
            }
        }

        public void Invoke(Action action)
        {
            // Runs the action on the UI thread and blocks until it finishes.
            mainThreadDispatcher.Invoke(action);
        }

        private async Task DoRendering(CancellationToken cancellationToken)
        {
            // Each stream starts with the structure message shown and only the geometry bit set.
            // The scan is not ready until a sufficient-structure alert clears it.
            await ShowInstructionMessage(Resources.InsufficientStructureMessage);
            NotReadyBits = GeometryStructure;

            try
            {
                // Controls are disabled and the checked mode's payload is read on the UI thread
                // before streaming starts.
                var mode = await mainThreadDispatcher.InvokeAsync(() =>
                {
                    EnableControls(false);
                    return (string)Modes.FirstOrDefault(e => e.IsChecked).Payload;
                });

                Logger.Debug("Start stream color depth");
                // This call blocks for the whole stream and returns once it stops or the token is
                // cancelled. The toggles reset below once it returns or throws.
                Scanner.StreamColorDepth(mode, GetSelectedDevice(), SelectedColorConfiguration, SelectedDepthConfiguration, SolidChecked, TextureChecked, MirrorChecked, MaxTrianglesChecked, MaxVerticesChecked, MaxTriangles, MaxVertices, cancellationToken);
            }
            catch (Exception e)
            {
                Logger.Debug(string.Format("Error while streaming: {0}", e));
            }

            // This cleanup runs however streaming ended: normally, by cancellation or by an
            // exception. It re-enables controls and resets both toggles. In NoCamera, Viewing is
            // only recorded as the state to return to.
            await mainThreadDispatcher.InvokeAsync(() =>
            {
                EnableControls(true);
                SetButtonState(ScannerState.StreamingStopped);
                startStop = true;
                scanReconstruct = true;

                if (UIState == UIState.NoCamera) beforeErrorState = UIState.Viewing;
                else UIState = UIState.Viewing;
            });
        }

        private void OnStatusUpdate(string status, bool showInDialog = false)
        {
            mainThreadDispatcher.Invoke(() =>
            {
                // When showInDialog is true, the status is shown in a modal dialog and the status
                // bar is cleared. Otherwise only the status bar changes.
                if (showInDialog)
                 {
                    DialogService.OpenDialog(new Dialog.SimpleMessageDialogViewModel(status, MessageBoxButton.OK, null), true);
                    UpdateStatus(string.Empty);
                }
                else
                {
                    UpdateStatus(status);
                }
            });
        }

        private void OnModelReadyHandler(string filename)
        {
            Logger.Debug(string.Format("Model ready: {0}", filename));
            // A null file name means no model, so only the state and progress text are reset.
            // Otherwise the mesh is shown and voxelized synchronously on the calling thread with
            // the default transform, and this method returns only after voxelizing ends.
            if (filename != null)
            {
                lastScannedFile = filename;
                ViewScannedModel(filename);
                UnsavedState = true;
                VoxelizeMesh(filename, VoxelPreviewViewModel.VoxelResolution, "carpet_red.json");
            }
            UIState = UIState.Viewing;
            ShowStatusProgress(string.Empty);
        }

        private void EnableControls(bool enable)
        {
            // Both flags change together, so solid-fill and the other controls are locked for the
            // whole stream.
            SolidEnabled = enable;
            RaisePropertyChanged(() => SolidEnabled);
            ControlsEnabled = enable;
            RaisePropertyChanged(() => ControlsEnabled);
        }

        public void OnImageReady(Intel.RealSense.Image image)
        {
            if (image == null) return;
            lock (this)
            {
                // Each frame gets a new bitmap. The one it replaces is disposed on the UI thread
                // when the new one is shown, so each is disposed once. The lock keeps frames that
                // arrive at the same time from sharing a bitmap.
                Bitmap bitmap = new Bitmap(image.Info.width, image.Info.height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                BitmapData bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, image.Info.width, image.Info.height), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                byte[] colorPixels = null;
                if (image.AcquireAccess(ImageAccess.ACCESS_READ, Intel.RealSense.PixelFormat.PIXEL_FORMAT_RGB32, out ImageData imageData) >= Status.STATUS_NO_ERROR)
                {
                    // This copy is correct only when the row pitch equals width × 4. The Marshal.Copy
                    // below assumes tightly packed rows, for example 640 × 480 × 4 = 1,228,800
                    // bytes.
                    int cheight = image.Info.height;

                    colorPixels = imageData.ToByteArray(0, imageData.pitches[0] * cheight);

                    image.ReleaseAccess(imageData);
                }

                if (colorPixels != null)
                {
                    Marshal.Copy(colorPixels, 0, bitmapData.Scan0, image.Info.width * image.Info.height * 4);
                }

                bitmap.UnlockBits(bitmapData);

                // Pixels exactly matching backgroundColor become transparent.
                bitmap.MakeTransparent(backgroundColor);

                // The hand-off is not awaited, so the lock is released as soon as the update is
                // queued on the UI thread.
                mainThreadDispatcher.InvokeAsync(() =>
                {
                    ColorBitmap?.Dispose();
                    ColorBitmap = bitmap;
                    RaisePropertyChanged(() => ColorBitmap);
                });
            }
        }

        internal void VoxelizeMesh(string filename, VoxelResolution blocksize, string overwriteObject, Matrix3D transform = default(Matrix3D))
        {
            // Only the translation entries, at indices 12 to 14 of the array, are multiplied by
            // the block size's integer value. If that value were 2, an offset of (1.5, 0, 3) would
            // become (3, 0, 6).
            double[] tm16 = transform.ToArray();

            tm16[12] *= (int)blocksize;
            tm16[13] *= (int)blocksize;
            tm16[14] *= (int)blocksize;

            Logger.Debug("Call voxelizer");
            Voxelizer.Voxelizer voxelizer = new Voxelizer.Voxelizer();
            // The voxel count comes from Constants, one value for Standard and another for any
            // other resolution.
            var voxels = voxelizer.Voxelize(filename, TextureChecked, blocksize == VoxelResolution.Standard ? Constants.StandardVoxelCount : Constants.ExtendedVoxelCount, overwriteObject, tm16);
            // Voxels are added on the UI thread and skipped when the result is empty. The state
            // returns to Viewing and export availability is re-queried, even when nothing was
            // produced.
            mainThreadDispatcher.Invoke(() =>
            {
                if (voxels.Count > 0) VoxelPreviewViewModel.AddVoxels(voxels, blocksize);
                UIState = UIState.Viewing;
                ExportModelCommand.RaiseCanExecuteChanged();
            });
            Logger.Info(string.Format("Done voxelizing, count: {0}", voxels.Count));
        }

        private async Task ShowInstructionMessage(string message)
        {
            // A message already in the list is ignored even if it is not the one displayed. For
            // example, with [A, B] showing B, showing A again changes nothing.
            if (!Messages.Contains(message))
            {
                Messages.Add(message);


                await mainThreadDispatcher.InvokeAsync(() =>
                {
                    InstructionsMsg = message;
                    RaisePropertyChanged(() => InstructionsMsg);
                });

            }
        }

        private void HideInstructionMessage(params string[] values)
        {
            // Removes the given messages and shows the newest one left, or null once none remain.
            // For example, hiding C from [A, B, C] shows B.
            foreach (var value in values)
            {
                if (Messages.Contains(value))
                {
                    Messages.Remove(value);
                }
            }
            mainThreadDispatcher.Invoke(() =>
            {
                InstructionsMsg = Messages.LastOrDefault();
                RaisePropertyChanged(() => InstructionsMsg);
            });
        }

        internal void HideAllMessages()
        {
            // Clears every message at once, on the UI thread.
            mainThreadDispatcher.Invoke(() =>
            {
                Messages.Clear();
                InstructionsMsg = string.Empty;
                RaisePropertyChanged(() => InstructionsMsg);
            });
        }

        private async void OnScanEvent(AlertEvent scanEvent)
        {
            try
            {
                // Each problem alert shows its message and sets its bit, and the matching in-range
                // alert hides the message and clears the bit. Some alerts share a message, such as
                // the yaw and pitch alerts. The catch drops every exception, because one escaping
                // an async void method would be rethrown on the synchronization context.
                switch (scanEvent)
                {
                    //status
                    case AlertEvent.ALERT_TOO_FAR:
                        await ShowInstructionMessage(Resources.TooFarMessage);
                        break;
                    case AlertEvent.ALERT_TOO_CLOSE:
                        await ShowInstructionMessage(Resources.TooCloseMessage);
                        break;
                    case AlertEvent.ALERT_IN_RANGE:
                        HideInstructionMessage(Resources.TooCloseMessage, Resources.TooFarMessage);
                        break;
                    //Tracking
                    case AlertEvent.ALERT_LOST_TRACKING:
                        await ShowInstructionMessage(Resources.LostTrackingMessage);
                        break;
                    case AlertEvent.ALERT_TRACKING:
                        HideInstructionMessage(Resources.LostTrackingMessage);
                        break;
                    //Geometry
                    case AlertEvent.ALERT_SUFFICIENT_STRUCTURE:
                        HideInstructionMessage(Resources.InsufficientStructureMessage);
                        NotReadyBits &= ~GeometryStructure;
                        break;
                    case AlertEvent.ALERT_INSUFFICIENT_STRUCTURE:
                        await ShowInstructionMessage(Resources.InsufficientStructureMessage);
                        NotReadyBits |= GeometryStructure;
                        break;
                    //Face
                    case AlertEvent.ALERT_FACE_DETECTED:
                        HideInstructionMessage(Resources.FaceNotDetectedMessage);
                        NotReadyBits &= ~SkeletonStructure;
                        break;
                    case AlertEvent.ALERT_FACE_NOT_DETECTED:
                        await ShowInstructionMessage(Resources.FaceNotDetectedMessage);
                        NotReadyBits |= SkeletonStructure;
                        break;
                    //FaceTurn
                    case AlertEvent.ALERT_FACE_X_TOO_FAR_RIGHT:
                        await ShowInstructionMessage(Resources.FaceTooFarRightMessage);
                        NotReadyBits |= SkeletonAngle;
                        break;
                    case AlertEvent.ALERT_FACE_X_TOO_FAR_LEFT:
                        await ShowInstructionMessage(Resources.FaceTooFarLeftMessage);
                        NotReadyBits |= SkeletonAngle;
                        break;
                    case AlertEvent.ALERT_FACE_X_IN_RANGE:
                        HideInstructionMessage(Resources.FaceTooFarRightMessage, Resources.FaceTooFarLeftMessage);
                        NotReadyBits &= ~SkeletonAngle;
                        break;
                    // FaceTilt
                    case AlertEvent.ALERT_FACE_Y_TOO_FAR_DOWN:
                        await ShowInstructionMessage(Resources.FaceTooFarDownMessage);
                        NotReadyBits |= SkeletonVertical;
                        break;
                    case AlertEvent.ALERT_FACE_Y_TOO_FAR_UP:
                        await ShowInstructionMessage(Resources.FaceTooFarUpMessage);
                        NotReadyBits |= SkeletonVertical;
                        break;
                    case AlertEvent.ALERT_FACE_Y_IN_RANGE:
                        HideInstructionMessage(Resources.FaceTooFarUpMessage, Resources.FaceTooFarDownMessage);
                        NotReadyBits &= ~SkeletonVertical;
                        break;
                    // FaceDepth
                    case AlertEvent.ALERT_FACE_Z_TOO_FAR:
                        await ShowInstructionMessage(Resources.FaceTooFarAwayMessage);
                        NotReadyBits |= SkeletonDepthPos;
                        break;
                    case AlertEvent.ALERT_FACE_Z_TOO_CLOSE:
                        await ShowInstructionMessage(Resources.FaceTooNearMessage);
                        NotReadyBits |= SkeletonDepthPos;
                        break;
                    case AlertEvent.ALERT_FACE_Z_IN_RANGE:
                        HideInstructionMessage(Resources.FaceTooFarAwayMessage, Resources.FaceTooNearMessage);
                        NotReadyBits &= ~SkeletonDepthPos;
                        break;
                    // FaceOrientation
                    case AlertEvent.ALERT_FACE_YAW_TOO_FAR_RIGHT:
                        await ShowInstructionMessage(Resources.FaceNotStraightMessage);
                        NotReadyBits |= SkeletonFrontalPose;
                        break;
                    case AlertEvent.ALERT_FACE_YAW_TOO_FAR_LEFT:
                        await ShowInstructionMessage(Resources.FaceNotStraightMessage);
                        NotReadyBits |= SkeletonFrontalPose;
                        break;
                    case AlertEvent.ALERT_FACE_YAW_IN_RANGE:
                        HideInstructionMessage(Resources.FaceNotStraightMessage);
                        NotReadyBits &= ~SkeletonFrontalPose;
                        break;
                    // FaceOrientationSide
                    case AlertEvent.ALERT_FACE_PITCH_TOO_FAR_DOWN:
                        await ShowInstructionMessage(Resources.FaceNotStraightMessage);
                        NotReadyBits |= SkeletonSidePose;
                        break;
                    case AlertEvent.ALERT_FACE_PITCH_TOO_FAR_UP:
                        await ShowInstructionMessage(Resources.FaceNotStraightMessage);
                        NotReadyBits |= SkeletonSidePose;
                        break;
                    case AlertEvent.ALERT_FACE_PITCH_IN_RANGE:
                        HideInstructionMessage(Resources.FaceNotStraightMessage);
                        NotReadyBits &= ~SkeletonSidePose;
                        break;
                    default:
                        break;
                }

            }
            catch
            {
            }
        }

        #endregion Constructors

        public void Dispose()
        {
            Logger.Debug("Dispose vm");
            // The kept capture modules are released before the session they came from.
            CaptureModules.ForEach(e => e.Dispose());
            SessionManager.Instance.Session?.Dispose();
        }
    }
}

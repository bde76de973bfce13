using Creative.MinecraftScan.Commands;
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Utils;
using Creative.MinecraftScan.Utils.States;
using Creative.MinecraftScan.ViewModel;
using HelixToolkit.Wpf;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Creative.MinecraftScan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        INotifyPropertyChanged previous;
        MainViewModel vm;
        bool isTranslatingBefore;
        Model3D TransformModel = null;
        System.Windows.Point MouseDownPoint;

        public MainWindow()
        {
            InitializeComponent();
            Closing += (s, e) => ViewModelLocator.Cleanup();
            previous = (INotifyPropertyChanged)DataContext;
            vm = (MainViewModel)DataContext;
            DataContextChanged += (sender, args) => SubscribeToPropertyChanges((INotifyPropertyChanged)args.NewValue);
            SubscribeToPropertyChanges(previous);
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
        }

        /// <summary>
        /// If you are translating and press ctrl or shift buttons, then it will change state to either scale or rotate.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleKeyPress(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // isTranslatingBefore is only set while in Translate mode, so releasing Ctrl or Shift
            // returns to Translate only when the modifier was pressed from Translate. Any key
            // release clears the flag, even if it was not a modifier.
            if (vm.ManipulationState == ManipulationState.Translate)
            {
                isTranslatingBefore = true;
                if (e.Key == System.Windows.Input.Key.LeftCtrl || e.Key == System.Windows.Input.Key.RightCtrl)
                    vm.ManipulationState = ManipulationState.Scale;
                else if (e.Key == System.Windows.Input.Key.LeftShift || e.Key == System.Windows.Input.Key.RightShift)
                    vm.ManipulationState = ManipulationState.Rotate;
            }
        }

        /// <summary>
        /// If you were translating before and release ctrl or shift, then return to translate state.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (isTranslatingBefore)
            {
                if (e.Key == System.Windows.Input.Key.LeftCtrl || e.Key == System.Windows.Input.Key.LeftShift || e.Key == System.Windows.Input.Key.RightCtrl ||
                    e.Key == System.Windows.Input.Key.RightShift)
                    vm.ManipulationState = ManipulationState.Translate;
                // Cleared on any key release once set, so a non-modifier key released while Ctrl
                // is held stops the later Ctrl release from restoring Translate.
                isTranslatingBefore = false;
            }
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            vm?.Dispose();
        }


        [SuppressMessage("ReSharper", "NotAccessedPositionalProperty.Local")]
        private void SubscribeToPropertyChanges(INotifyPropertyChanged viewModel)
        {
            // Is executed when the viewmodel is changed.
            if (previous != null)
            {
                // Unsubscribing from the previous view model first stops PropertyChanged from
                // firing twice or from a replaced view model.
                previous.PropertyChanged -= PropertyChanged;
            }
            previous = viewModel;
            if (viewModel != null)
            {
                viewModel.PropertyChanged += PropertyChanged;
                // vm becomes null when the new DataContext is not a MainViewModel; the input
                // handlers dereference vm without checks.
                vm = viewModel as MainViewModel;
            }
        }

        /// <summary>
        /// Changing the color input image stream if the property changed was ColorBitmap.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (!args.PropertyName.Equals("ColorBitmap"))
                return;

            var vm = (MainViewModel)sender;
            var bmp = vm.ColorBitmap;
            // convert the sdk's image to a wpf image
            if (bmp != null)
            {
                // Mirroring around the centre keeps the flipped camera image in place; with the
                // default origin a ScaleX of -1 would move it out of view.
                imgColorStream.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5); // Rotate image from center
                var scaleTransform = new ScaleTransform
                {
                    ScaleX = -1,  // Mirros the color input image from left to right   
                    ScaleY = 1
                };
                imgColorStream.RenderTransform = scaleTransform;
                imgColorStream.Source = ConvertBitmap.BitmapToBitmapSource(bmp);
            }
        }

        /// <summary>
        /// Tries to find the voxel under the (2D) point, fills in the normal.
        /// </summary>
        /// <param name="view">The viewport to find the point in.</param>
        /// <param name="p">Point to look for voxels under.</param>
        /// <param name="normal">Normal of the voxel side that the mouse is hovering over.</param>
        /// <returns></returns>
        private Model3D FindSource(HelixViewport3D view, System.Windows.Point p, out Vector3D normal)
        {
            var hits = Viewport3DHelper.FindHits(view.Viewport, p);
            foreach (var h in hits)
            {
                // The preview voxel is skipped so that the mouse never selects or extends from the
                // ghost block drawn under the cursor; otherwise a click would act on the preview
                // instead of a real voxel.
                if (h.Model == vm.VoxelPreviewViewModel.PreviewModel) //Don't find previews, but only actual shown models.
                    continue;
                normal = h.Normal;
                return h.Model;
            }

            normal = new Vector3D();
            return null;
        }

        /// <summary>
        /// Deals with mouse drag movements in the voxel viewer.
        /// Either zooms the camera in or out,
        /// or selects/adds a voxel under the cursor.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void view1_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var left = System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
            if (left)
            {
                if (vm.ManipulationState == ManipulationState.Zoom)
                {
                    var neg = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift);
                    // A positive zoom delta moves the camera out, so holding left Shift zooms out
                    // and a plain click zooms in. The voxel viewer zooms its own camera; the two-way
                    // Position binding carries the zoom through CameraPosition to view0.
                    view1.CameraController.Zoom(neg ? -Constants.ZoomAmount : Constants.ZoomAmount);
                }
                else if (vm.ManipulationState == ManipulationState.Select)
                {
                    var shiftDown = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift);
                    var pos = e.GetPosition(view1);
                    var m = FindSource(view1, pos, out Vector3D normal); // The previewmodel isn't 'found'.
                    if (m != null)
                    {
                        try
                        {
                            if (!shiftDown)
                            {
                                try
                                {
                                    vm.ExecuteDo(new SelectVoxelCommand(vm.VoxelPreviewViewModel, m));
                                }
                                catch (InvalidOperationException)
                                {
                                    // If a given model is not a voxel.
                                }
                            }
                            else
                            {
                                // Add a voxel bordering on existing and the same size.
                                var position = vm.VoxelPreviewViewModel.GetVoxelPosition(m);
                                if (position != null)
                                    if (PositionValidator.ValidatePosition(position.Value + normal, vm.VoxelPreviewViewModel.IsExtendedResolution()))
                                        vm.ExecuteDo(new AddVoxelCommand(vm.VoxelPreviewViewModel, m, normal, vm.VoxelPreviewViewModel.IsExtendedResolution()));
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        
                    }
                    else
                    {
                        // Add a voxel floating above the grid.
                        var p = GetGridPosition(pos);
                        if (p != null && shiftDown)
                            vm.ExecuteDo(new AddVoxelCommand(vm.VoxelPreviewViewModel, p.Value, vm.VoxelPreviewViewModel.IsExtendedResolution()));
                    }
                    // Runs after any add or select so the highlight or ghost block immediately
                    // reflects the changed model.
                    UpdatePreview();
                }
            }
        }

        private void view1_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (vm.ManipulationState == ManipulationState.Select)
                UpdatePreview();
        }

        /// <summary>
        ///Based on where the mouse is on the gridview, the preview voxel is created and shown.
        /// </summary>
        private void UpdatePreview()
        {
            if (vm.ManipulationState != ManipulationState.Select)
                return;
            var pos = System.Windows.Input.Mouse.GetPosition(view1);
            var shiftDown = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift);
            var m = FindSource(view1, pos, out Vector3D normal);
            if (!shiftDown)
            {
                // Passing null clears any ghost block when shift is not held, so only the
                // highlight is shown.
                vm.VoxelPreviewViewModel.PreviewVoxel(null, new Vector3D());
                // Highlight the voxel under the mouse.
                vm.VoxelPreviewViewModel.HighlightVoxel(m);
            }
            else
            {
                // Preview where you could shift-click to place a voxel.
                if (m == null)
                {
                    // Above the "floor"
                    var p = GetGridPosition(pos);
                    if (p != null)
                        vm.VoxelPreviewViewModel.PreviewVoxel(p.Value, new Vector3D(0, 0, 0));
                }
                else
                {
                    // Right next to another voxel
                    var position = vm.VoxelPreviewViewModel.GetVoxelPosition(m);
                    if (position != null)
                        if (PositionValidator.ValidatePosition(position.Value + normal, vm.VoxelPreviewViewModel.IsExtendedResolution()))
                            vm.VoxelPreviewViewModel.PreviewVoxel(m, normal);
                }

                // While shift is held the highlight is cleared so only the placement preview is
                // visible.
                vm.VoxelPreviewViewModel.HighlightVoxel(null);
            }
        }

        /// <summary>
        /// Get the position of the grid where the voxel above it should be created.
        /// </summary>
        /// <param name="p">Point where the mouse is</param>
        /// <returns></returns>
        private Point3D? GetGridPosition(System.Windows.Point p)
        {
            var r = Viewport3DHelper.Point2DtoRay3D(view1.Viewport, p);
            if (r != null)
            {
                var gridZ = gridView.Center.Z;
                // The ray is intersected with a plane half a unit above the grid so the hit lands
                // at the middle height of a block resting on the grid.
                var planeHit = r.PlaneIntersection(new Point3D(0, 0, gridZ + 0.5), new Vector3D(0, 0, 1));
                if (planeHit != null)
                {
                    // Extended resolution uses half-unit blocks, so x and y are snapped to steps
                    // of 1/resolution and then multiplied back to grid indices. For example, with
                    // resolution 2 and X = 1.3, floor(2.6) / 2 = 1.0, and 1.0 * 2 gives index 2.
                    int resolution = vm.VoxelPreviewViewModel.IsExtendedResolution() ? 2 : 1;
                    var x0 = Math.Floor(planeHit.Value.X * resolution) / resolution;
                    // Y rounds up rather than down, so a point at Y = 0.4 maps to cell 1; changing
                    // this to Floor shifts floating placements by one cell on the Y axis.
                    var y0 = Math.Ceiling(planeHit.Value.Y * resolution) / resolution;
                    var z0 = Math.Truncate(gridZ);

                    // The returned point is in grid units, which differ from world units when
                    // resolution is 2, and it is rejected when PositionValidator refuses it, so
                    // callers must handle null.
                    var gridPosition = new Point3D(x0 * resolution, y0 * resolution, z0 * resolution);
                    if (PositionValidator.ValidatePosition(gridPosition, vm.VoxelPreviewViewModel.IsExtendedResolution()))
                        return gridPosition;
                }
            }

            return null;
        }

        private void view1_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void view1_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            UpdatePreview();
        }

        private void view1_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            UpdatePreview();
        }

        private void HelixViewport3D_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (TransformModel != null)
            {
                var pos = System.Windows.Input.Mouse.GetPosition(view0);
                // MouseDownPoint is reset to the current position on every move, so Distance is
                // the delta since the last event, not since the press; the transform command
                // applies it incrementally.
                var dist = pos - MouseDownPoint;
                MouseDownPoint = pos;
                var lookat = view0.Camera.LookDirection;
                // Up is negated before deriving the forward and sideways axes, so dragging the
                // mouse downward on screen maps to the positive direction of the snapped up axis.
                var up = -view0.Camera.UpDirection;
                Vector3D forward = DetermineDirection(up);
                Vector3D sidewards = SidewardsDirection(lookat, up);

                if (vm.MeshPreviewModel.TransformCommand.CanExecute(null))
                    vm.MeshPreviewModel.TransformCommand?.Execute(new TransformCommandParams()
                    {
                        Distance = dist,
                        ForwardDirection = forward,
                        SidewardDirection = sidewards,
                        type = vm.ManipulationState == ManipulationState.Scale
                            ? TransformType.Scale
                            : vm.ManipulationState == ManipulationState.Rotate
                                ? TransformType.Rotate
                                : TransformType.Translate
                    });
            }
        }
        private Vector3D FakeNormalize(Vector3D vec)
        {
            var absX = Math.Abs(vec.X);
            var absY = Math.Abs(vec.Y);
            var absZ = Math.Abs(vec.Z);
            var maxVal = Math.Max(Math.Max(absX, absY), absZ);

            return vec / maxVal; // Should always give -1, 0, or 1 (else 1) now.
        }
        /// <summary>
        /// Finds the direction sideways of the camera looking direction and upwards.
        /// It basically just determines where to move the mouse's x-direction to translate the object.
        /// </summary>
        private Vector3D SidewardsDirection(Vector3D cameraLookAt, Vector3D cameraUp)
        {
            // This vector is orthogonal to both methods, which should be left or right direction of the camera.
            var right = Vector3D.CrossProduct(cameraLookAt, cameraUp);
            return DetermineDirection(right);
        }
        /// <summary>
        /// Snaps a camera vector onto a single world axis when one component dominates. Only the
        /// component equal to plus or minus 1 survives unless another is within 0.001 of it, e.g.
        /// (0.22, -1, 0.11) gives (0, -1, 0), while (1, 0.9995, 0) gives (1, 1, 0).
        /// </summary>
        private Vector3D DetermineDirection(Vector3D direction)
        {
            var normalized = FakeNormalize(direction);

            return new Vector3D(RoundTowardsZero(normalized.X),
                                RoundTowardsZero(normalized.Y),
                                RoundTowardsZero(normalized.Z));
        }
        /// <summary>
        /// Rounds towards zero, meaning that 0.998 will return 0, and 0.9995 will return 1.
        /// Also -0.998 will return 0, and -0.9995 will return -1. So like a threshold of 0.999.
        /// </summary>
        private double RoundTowardsZero(double d)
        {
            // The integer part is kept and only the fraction is thresholded, so inputs are
            // expected to lie within -1 to 1 after FakeNormalize; 1.0 itself truncates to 1 with a
            // zero fraction and stays 1.
            var l = Math.Truncate(d);
            d -= l;
            var temp = Math.Abs(d);
            temp = temp > 0.999 ? 1 : 0; // threshold of 0.999. Works for lookat, but not for normal in worst case.

            // For a negative input the fraction is negative while l is zero or negative, so -(l +
            // temp) flips the sign of l as well; -0.9995 gives -(0 + 1) = -1 and -1.0 gives -(-1 +
            // 0) = 1.
            if (d >= 0)
                return l + temp;
            return -(l + temp);
        }

        private void view0_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var left = System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
            if (left)
            {
                if (vm.ManipulationState == ManipulationState.Zoom)
                {
                    var neg = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift);
                    view0.CameraController.Zoom(neg ? -Constants.ZoomAmount : Constants.ZoomAmount);
                }
                else
                {
                    var pos = System.Windows.Input.Mouse.GetPosition(view0);
                    // A drag only transforms when the press hits a model; a press on empty space
                    // leaves TransformModel null and mouse moves are ignored.
                    TransformModel = FindSource(view0, pos, out Vector3D _);
                    MouseDownPoint = pos;
                }

            }
        }

        private void view0_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TransformModel = null;
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// This method minimizes the app.
        /// </summary>
        /// <param name="sender">The sender that send the request</param>
        /// <param name="e">The event arguments</param>
        private void OnMinimize(object sender, System.Windows.RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Minimized;
        }

        /// <summary>
        /// This method maximizes the app.
        /// </summary>
        /// <param name="sender">The sender that send the request</param>
        /// <param name="e">The event arguments</param>
        private void OnMaximized(object sender, System.Windows.RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Maximized;
        }

        /// <summary>
        /// This method makes the app windowed.
        /// </summary>
        /// <param name="sender">The sender that send the request</param>
        /// <param name="e">The event arguments</param>
        private void OnWindowed(object sender, System.Windows.RoutedEventArgs e)
        {
            this.WindowState = System.Windows.WindowState.Normal;
        }

        /// <summary>
        /// This method enables the app to be dragged when clicked on the title bar.
        /// </summary>
        /// <param name="sender">The sender that send the request</param>
        /// <param name="e">The event arguments</param>
        private void DragWindow(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (System.Windows.Application.Current.MainWindow != null)
            {
                System.Windows.Application.Current.MainWindow.DragMove();
            }
        }

        /// <summary>
        /// This method checks if the mouse button is clicked in the title bar and it's a double click event. Enables drag if it's not.
        /// </summary>
        /// <param name="sender">The sender of the request</param>
        /// <param name="e">The event arguments</param>
        private void OnWindowDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double click is not turned into a drag.
            if (e.ClickCount <= 1)
            {
                this.DragWindow(null, e);
            }
        }
    }
}

// Stand-in for HelixToolkit.Wpf's HelixViewport3D: a focusable control holding a Viewport3D with
// a perspective camera. It has no mouse camera handling; CameraController.Zoom moves the camera.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    [ContentProperty("Children")]
    public class HelixViewport3D : Border
    {
        public static readonly DependencyProperty CameraProperty = DependencyProperty.Register(
            "Camera", typeof(PerspectiveCamera), typeof(HelixViewport3D),
            new PropertyMetadata(null, (d, e) => ((HelixViewport3D)d).Viewport.Camera = (PerspectiveCamera)e.NewValue));

        public HelixViewport3D()
        {
            Viewport = new Viewport3D();
            Child = Viewport;
            Background = Brushes.Transparent;
            Focusable = true;
            Camera = new PerspectiveCamera();
            CameraController = new CameraController(this);
        }

        public Viewport3D Viewport { get; }

        public Visual3DCollection Children => Viewport.Children;

        public PerspectiveCamera Camera
        {
            get { return (PerspectiveCamera)GetValue(CameraProperty); }
            set { SetValue(CameraProperty, value); }
        }

        public CameraController CameraController { get; }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
        }
    }

    public class CameraController
    {
        private readonly HelixViewport3D viewport;

        internal CameraController(HelixViewport3D viewport)
        {
            this.viewport = viewport;
        }

        /// <summary>
        /// Moves the camera along its look direction by delta times its length; a positive delta
        /// moves it away.
        /// </summary>
        public void Zoom(double delta)
        {
            var camera = viewport.Camera;
            if (camera == null) return;
            camera.SetCurrentValue(ProjectionCamera.PositionProperty, camera.Position - camera.LookDirection * delta);
        }
    }
}

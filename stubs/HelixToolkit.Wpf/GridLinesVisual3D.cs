// Stand-in for HelixToolkit.Wpf's GridLinesVisual3D: grid lines one unit apart, 48 units across,
// in the plane through Center with normal Z.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class GridLinesVisual3D : ModelVisual3D
    {
        /// <summary>
        /// Size, spacing and thickness are fixed here, while HelixToolkit's GridLinesVisual3D
        /// exposes them as Length, Width, MinorDistance and Thickness properties.
        /// </summary>
        private const int HalfSize = 24;
        private const double Thickness = 0.04;

        public static readonly DependencyProperty CenterProperty = DependencyProperty.Register(
            "Center", typeof(Point3D), typeof(GridLinesVisual3D),
            new PropertyMetadata(new Point3D(), (d, e) => ((GridLinesVisual3D)d).UpdateModel()));

        public GridLinesVisual3D()
        {
            UpdateModel();
        }

        public Point3D Center
        {
            get { return (Point3D)GetValue(CenterProperty); }
            set { SetValue(CenterProperty, value); }
        }

        private void UpdateModel()
        {
            var builder = new MeshBuilder();
            for (int i = -HalfSize; i <= HalfSize; i++)
            {
                builder.AddBox(new Point3D(Center.X + i, Center.Y, Center.Z), Thickness, 2 * HalfSize, Thickness);
                builder.AddBox(new Point3D(Center.X, Center.Y + i, Center.Z), 2 * HalfSize, Thickness, Thickness);
            }
            Content = new GeometryModel3D(builder.ToMesh(), MaterialHelper.CreateMaterial(Colors.Gray));
        }
    }
}

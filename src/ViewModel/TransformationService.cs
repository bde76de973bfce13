using System.Windows;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Commands;
using Creative.MinecraftScan.Utils.States;
using HelixToolkit.Wpf;
using Point = System.Windows.Point;

namespace Creative.MinecraftScan.ViewModel
{
    /// <summary>
    /// Receives the accumulated transform matrix once a transform gesture ends.
    /// </summary>
    public delegate void TransformationFinishedHandler(Matrix3D matrix);
}

/*
 * Callback type that receives a finished transformation as a single Matrix3D.
 */
using System.Windows.Media.Media3D;

namespace Creative.MinecraftScan.ViewModel
{
    public delegate void TransformationFinishedHandler(Matrix3D matrix);
}

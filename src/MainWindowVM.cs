using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Commands;
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Utils;
using Creative.MinecraftScan.Utils.States;
using Creative.MinecraftScan.ViewModel;
using CoreMesh = Creative.MinecraftScan.VoxelizerWrapper.CoreMesh;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Model3DGroup = System.Windows.Media.Media3D.Model3DGroup;
using Point = System.Windows.Point;
using Utils = Creative.MinecraftScan.Utils;

namespace Creative.MinecraftScan 
{
    /// <summary>
    /// showInDialog defaults to false, so by default a status message is not shown in a dialog.
    /// </summary>
    public delegate void StatusUpdateHandler(string status, bool showInDialog = false);
}

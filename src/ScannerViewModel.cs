using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Commands;
using Creative.MinecraftScan.Dialog;
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Utils;
using Creative.MinecraftScan.VoxelizerWrapper;
using Intel.RealSense;
using Intel.RealSense.Scan;
using CoreMesh = Creative.MinecraftScan.VoxelizerWrapper.CoreMesh;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Model3DGroup = System.Windows.Media.Media3D.Model3DGroup;

namespace Creative.MinecraftScan {
    /// <summary>
    /// These delegates are internal, so only code in this assembly can subscribe to scanner
    /// callbacks.
    /// </summary>
    internal delegate void CallbackHandler(AlertEvent eventStatus);
    internal delegate void ModelReadyHandler(string filename);
    /// <summary>
    /// Raised when a camera image is ready for display.
    /// </summary>
    internal delegate void ImageReadyHandler(Image image);
    /// <summary>
    /// Reports the current frame rate in frames per second.
    /// </summary>
    internal delegate void OnFrame(int fps);
}

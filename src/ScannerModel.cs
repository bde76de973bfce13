using System.Windows.Resources;
using System.IO.Compression;
using System.Windows;
using System.Windows.Media.Media3D;
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Utils;
using Intel.RealSense;
using Intel.RealSense.Scan;
using Application = System.Windows.Application;
using CoreMesh = Creative.MinecraftScan.VoxelizerWrapper.CoreMesh;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using Creative.MinecraftScan.VoxelizerWrapper;

namespace Creative.MinecraftScan {
    /// <summary>
    /// Raised with the new state whenever the scanner changes state.
    /// </summary>
    internal delegate void ScannerStateChangedHandler(ScannerState scannerState);
}

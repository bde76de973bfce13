/*
 * Steps of a camera scanning session, from stopped streaming through pressed buttons to an ended
 * scan.
 */
using Intel.RealSense;

namespace Creative.MinecraftScan.Model {
  public enum ScannerState {
    StreamingStopped,
    WaitingForStart,
    StartCameraPressed,
    StreamingStarted,
    ReadyToScan,
    StartScanningPressed,
    ScanningStarted,
    ScanningEnded,
  }
}

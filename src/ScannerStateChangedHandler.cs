/*
 * Declares the callback type that receives a new scanner state.
 */
using Creative.MinecraftScan.Model;

namespace Creative.MinecraftScan {
    internal delegate void ScannerStateChangedHandler(ScannerState scannerState);
}

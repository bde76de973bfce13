/*
 * Delegate types for scanner events: an alert, the file name of a ready model, a new image and a
 * frames-per-second count.
 */
using Intel.RealSense;
using Intel.RealSense.Scan;

namespace Creative.MinecraftScan {
    internal delegate void CallbackHandler(AlertEvent eventStatus);
    internal delegate void ModelReadyHandler(string filename);
    internal delegate void ImageReadyHandler(Image image);
    internal delegate void OnFrame(int fps);
}

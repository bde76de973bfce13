/*
 * Runs one blocking RealSense 3D-scan session and reports everything through events rather than a
 * return value. StreamColorDepth filters a SenseManager to the chosen device and stream profiles,
 * activates the Scan3D module, initializes it and maps the scan type to a scanning mode. It then
 * loops on frame acquisition, forwarding preview images and a per-second fps status. Other threads
 * steer the loop through shared fields: scan_requested starts reconstruction, StopScanning ends
 * the loop, and StopScanning with a filename first has the loop save an OBJ mesh through ObjSave.
 * Nested finally blocks release the module, the device and the SenseManager on every exit path.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Intel.RealSense;
using Intel.RealSense.Scan;
using System.Threading;
using System.Reflection;
using log4net;
using Creative.MinecraftScan.Utils;
using SessionManager = Creative.MinecraftScan.Utils.SessionManager;

namespace Creative.MinecraftScan {
    class Scanner {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event CallbackHandler OnScanEventHandler;
        public event StatusUpdateHandler OnStatusUpdateHandler;
        public event ImageReadyHandler OnImageReadyHandler;
        public event ScannerStateChangedHandler OnScannerStateChangedHandler;
        public event ModelReadyHandler OnModelReadyHandler;

        /// <summary>
        /// Only the alert's label is passed on to subscribers.
        /// </summary>
        private void OnScanEvent(object sender, Scan3D.AlertEventArgs args) {
            OnScanEventHandler?.Invoke(args.data.label);
        }

        /// <summary>
        /// Static, so it is shared by every Scanner; it is set after Init and disposed and nulled
        /// in the inner finally block.
        /// </summary>
        static Intel.RealSense.Device device = null;
        /// <summary>
        /// While true it keeps the main loop alive even after stop is set, so a pending save still
        /// runs once.
        /// </summary>
        public bool IsSavingRequested = false;
        private string MeshFilename;
        private SenseManager senseManager;
        /// <summary>
        /// Both counters are reset at the start of each call and read by the outer finally block to
        /// pick the release path.
        /// </summary>
        private int timeouts;
        private bool cancelError;

        /// <summary>
        /// Volatile because StopScanning sets it from another thread while the loop polls it; the
        /// method resets it to false before returning.
        /// </summary>
        internal volatile bool stop = false;
        /// <summary>
        /// Read and cleared by the loop, so each request starts reconstruction once.
        /// </summary>
        public bool scan_requested = false;
        /// <summary>
        /// Blocks until the loop ends. A cancelled token throws OperationCanceledException out of
        /// this method, and it is not caught here, though the finally blocks still release
        /// resources first.
        /// </summary>
        public void StreamColorDepth(
            string scanType,
            DeviceInfo selectedDevice,
            StreamProfile selectedColorConfiguration,
            StreamProfile selectedDepthConfiguration,
            bool solid,
            bool textured,
            bool mirrored,
            bool limitTriangles,
            bool limitVertices,
            int triangleLimit,
            int verticesLimit,
            CancellationToken cancellationToken) {

            // Configure scan
            bool sts = true;
            // The same Configuration object is filled in during setup and later changed again,
            // with limits and startScan, when a scan is requested.
            Configuration scanConfig = new Configuration();
            this.timeouts = 0;
            this.cancelError = false;

            Logger.Debug($"Starting to stream color depth with scantype {scanType}, on device {selectedDevice.name}");
            try {
                cancellationToken.ThrowIfCancellationRequested();
                // Create the SenseManager instance
                senseManager = SenseManager.CreateInstance();
                // Returning here still passes through the outer finally block; with timeouts at
                // zero it takes the normal release path, whose null-conditional calls cope with a
                // null SenseManager.
                if (senseManager == null) {
                    Logger.Debug("Failed to create SenseManager");
                    OnStatusUpdateHandler?.Invoke("Failed to create sense manager", false);
                    return;
                }

                //Setup the device - Select Device Info
                if (senseManager.CaptureManager == null) {
                    Logger.Debug($"Failed to create CaptureManager");
                    OnStatusUpdateHandler?.Invoke("Capture manager does not exist", false);
                    return;
                }

                //Set Device
                senseManager.CaptureManager.FilterByDeviceInfo(selectedDevice);

                //Set Input Config
                StreamProfileSet profiles = new StreamProfileSet() {
                    color = selectedColorConfiguration,
                    depth = selectedDepthConfiguration
                };
                // These filters limit which device and stream profiles Init will choose.
                senseManager.CaptureManager.FilterByStreamProfiles(profiles);

                //Create FPS Timer
                FPSTimer timer = new FPSTimer();
                // The timer is ticked only while the module reports it is scanning, so fps status
                // appears only during an active scan.
                timer.OnFrameEvent += Timer_OnFrameEvent;

                //Initialize
                this.OnStatusUpdateHandler?.Invoke("Initializing...", false);

                //Create Scan3D Module
                Scan3D scan = Scan3D.Activate(senseManager);
                // The backups matter only if colorSettingsChanged becomes true; the true defaults
                // are never written back otherwise.
                bool colorSettingsChanged = false;
                bool autoExposureBackup = true;
                bool autoWhiteBalanceBackup = true;

                try {
                    // The SenseManager is closed and nulled here, so the null-conditional calls in
                    // the outer finally block do nothing on this path.
                    if (scan == null) {
                        Logger.Info("Scan module not created, dispose SenseManager");
                        senseManager.Close();
                        senseManager.Dispose();
                        senseManager = null;
                        this.OnStatusUpdateHandler?.Invoke("Loading 3D scan module failed.", false);
                        Logger.Error("Loading 3D scan module failed.");
                        return;
                    }

                    //Initialize the capture
                    Logger.Debug("Initialize the camera system");
                    // Init has to run before CaptureManager.Device is read below.
                    Intel.RealSense.Status status = senseManager.Init();
                    // Clears the "Initializing..." text set earlier.
                    OnStatusUpdateHandler?.Invoke("", false);

                    //Get device for querying/setting properties.
                    device = senseManager.CaptureManager.Device;

                    cancellationToken.ThrowIfCancellationRequested();
                    //Check for Initialize Error
                    if (status >= Status.STATUS_NO_ERROR && device != null) {
                        //Set configuration
                        if (scanType == "Object") {
                            scanConfig.mode = ScanningMode.OBJECT_ON_PLANAR_SURFACE_DETECTION;
                        } else if (scanType == "Face") {
                            scanConfig.mode = ScanningMode.FACE;
                        } else if (scanType == "Body") {
                            scanConfig.mode = ScanningMode.BODY;
                        } else if (scanType == "Head") {
                            scanConfig.mode = ScanningMode.HEAD;
                        } else if (scanType == "Full") {
                            scanConfig.mode = ScanningMode.VARIABLE;
                        }

                        // Options are rebuilt from NONE, and face mode always adds LANDMARKS; for
                        // example solid, textured and "Face" give SOLID | TEXTURE | LANDMARKS.
                        scanConfig.options = ReconstructionOption.NONE;

                        if (solid) scanConfig.options |= ReconstructionOption.SOLID;
                        if (textured) scanConfig.options |= ReconstructionOption.TEXTURE;
                        if (scanConfig.mode == ScanningMode.FACE) scanConfig.options |= ReconstructionOption.LANDMARKS;

                        scanConfig.flopPreviewImage = mirrored;
                        // sts stays false unless SetConfiguration succeeds, and a false sts skips
                        // the main loop.
                        sts = false;
                        if (scan == null) OnStatusUpdateHandler?.Invoke("3DScan module not found.", false);
                        else {
                            status = scan.SetConfiguration(scanConfig);
                            if (status < Status.STATUS_NO_ERROR) {
                                Logger.Error($"Setting scan configuration failed, reason: {status}");
                                scan.Dispose();
                                switch (status) {
                                    case Status.STATUS_ITEM_UNAVAILABLE:
                                        OnStatusUpdateHandler?.Invoke("Face module not found.", false);
                                        break;
                                    case Status.STATUS_FEATURE_UNSUPPORTED:
                                        OnStatusUpdateHandler?.Invoke("Configuration not supported.", false);
                                        break;
                                    default:
                                        OnStatusUpdateHandler?.Invoke("SetConfiguration returned an error.", false);
                                        break;
                                }
                            } else sts = true;
                        }
                        cancellationToken.ThrowIfCancellationRequested();

                        //Check for Set Configuration Error
                        if (sts) {
                            scan.OnAlert += OnScanEvent; //attach alert
                            bool started = false; //scan started
                            this.OnScannerStateChangedHandler?.Invoke(Model.ScannerState.StartCameraPressed);

                            //Main Loop
                            Logger.Debug("Start scanning main loop");
                            // After StopScanning(filename) both flags are set, so the loop runs
                            // one more pass: it saves, clears IsSavingRequested, skips acquisition
                            // because stop is set, and then exits.
                            while (IsSavingRequested || !this.stop) {
                                cancellationToken.ThrowIfCancellationRequested();
                                //Start Scan
                                if (scan_requested) {
                                    scan_requested = false;
                                    // A limit is applied only when its flag is set; for example,
                                    // limitTriangles false with triangleLimit 5000 gives
                                    // maxTriangles 0.
                                    scanConfig.maxTriangles = limitTriangles ? triangleLimit : 0;
                                    scanConfig.maxVertices = limitVertices ? verticesLimit : 0;
                                    scanConfig.startScan = true;
                                    scan.SetConfiguration(scanConfig);
                                    if (scanConfig.mode == ScanningMode.OBJECT_ON_PLANAR_SURFACE_DETECTION) {
                                        OnStatusUpdateHandler?.Invoke("Object not detected. Place object on flat surface in center of view.", false);
                                    }
                                }
                                //Save 3D Mesh if modelfile is valid
                                else if (IsSavingRequested) {
                                    Logger.Debug("Save model file");
                                    cancellationToken.ThrowIfCancellationRequested();
                                    // sts now holds the save result, which later decides whether
                                    // the final empty status is sent.
                                    sts = ObjSave.SaveMesh(scan, MeshFilename, OnStatusUpdateHandler);
                                    if (sts) {
                                        OnModelReadyHandler?.Invoke(MeshFilename);
                                    } else {
                                        OnModelReadyHandler?.Invoke(null);
                                    }
                                    // Cleared whatever the save result was, so the loop can end
                                    // once stop is set.
                                    IsSavingRequested = false;
                                }

                                //Acquire frame (block call) unless stopping
                                if (!this.stop) {
                                    if ((status = senseManager.AcquireFrame(true, 1000)) < Status.STATUS_NO_ERROR) {
                                        Logger.Error($"Acquire Frame failed, reason: {status}");
                                        // An aborted acquire leaves the loop and sets cancelError,
                                        // which forces the normal SenseManager release even when
                                        // timeouts have built up.
                                        if (status == Status.STATUS_EXEC_ABORTED) {
                                            this.cancelError = true;
                                            break;
                                        }
                                        // Timeouts are counted across the whole session and never
                                        // reset by good frames; the fifth one ends the loop. Other
                                        // acquire errors are only logged, and the loop continues.
                                        if (status == Status.STATUS_EXEC_TIMEOUT) {
                                            timeouts++;
                                            if (timeouts >= 5) {
                                                Logger.Info("Timeout limit reached. Abort Scan.");
                                                break;
                                            }
                                        }
                                    } else {
                                        //try catch to handle exceptions during frame handling
                                        try {
                                            cancellationToken.ThrowIfCancellationRequested();
                                            //Get preview image from scan module
                                            Intel.RealSense.Image previewImage = scan.PreviewImage;

                                            //Release the frame
                                            senseManager.ReleaseFrame();

                                            //Render the preview image if available
                                            if (previewImage != null) {
                                                // The image is disposed right after this call, so
                                                // subscribers must finish with it before returning.
                                                this.OnImageReadyHandler?.Invoke(previewImage);

                                                //Update FPS and find out scanning state
                                                if (scan.IsScanning()) {
                                                    timer.Tick();

                                                    // started makes ScanningStarted fire once per
                                                    // session and lets the color settings be saved and
                                                    // changed only once.
                                                    if (!started) {
                                                        started = true;
                                                        this.OnScannerStateChangedHandler?.Invoke(Model.ScannerState.ScanningStarted);
                                                        // Only with a rear-facing camera and a mode other
                                                        // than face, the color auto exposure and auto white
                                                        // balance are saved and then turned off for the rest
                                                        // of the scan. They are restored after the loop only
                                                        // when colorSettingsChanged is set.
                                                        if (device.DeviceInfo.orientation == DeviceOrientation.DEVICE_ORIENTATION_REAR_FACING && scanConfig.mode != ScanningMode.FACE) {
                                                            colorSettingsChanged = true;
                                                            autoExposureBackup = device.ColorAutoExposure;
                                                            device.ColorAutoExposure = false;
                                                            autoWhiteBalanceBackup = device.ColorAutoWhiteBalance;
                                                            device.ColorAutoWhiteBalance = false;
                                                        }
                                                    }
                                                }
                                                previewImage.Dispose();
                                            }
                                        } catch (Exception e) {
                                            // This also catches the cancellation thrown at the top
                                            // of the block; the check at the head of the loop
                                            // throws it again on the next pass.
                                            Logger.Error($"Error while processing frame: {e}");
                                        }
                                    }
                                }
                            }

                            Logger.Debug("Release Scan3D");
                            // The scan is disposed here and again in the finally block below. The
                            // finally block also handles the early returns and the exceptions, and
                            // releases the device.
                            scan.Dispose();
                        }
                    } else {
                        //Device error
                        try {
                            // The status value is turned into text for display, and any exception
                            // from the handler is ignored.
                            this.OnStatusUpdateHandler?.Invoke(status + "", false);
                        } catch {
                        }
                        sts = false;
                    }

                    // At this point sts is true only if configuration succeeded and, when a save
                    // ran, that save succeeded too.
                    if (sts) {
                        //Success
                        try {
                            this.OnStatusUpdateHandler?.Invoke(string.Empty, false);
                        } catch {
                        }
                    }
                } finally {
                    // This runs on normal exit, early return and exceptions alike, including
                    // cancellation.
                    Logger.Debug("Release Scan3D");
                    if (scan != null) {
                        scan.OnAlert -= OnScanEvent; //detach alert
                        scan.Dispose();
                        scan = null;
                    }

                    // The color settings are restored before the device is disposed, because that
                    // order needs the device still alive.
                    if (colorSettingsChanged) {
                        device.ColorAutoExposure = autoExposureBackup;
                        device.ColorAutoWhiteBalance = autoWhiteBalanceBackup;
                    }

                    if (device != null) {
                        Logger.Debug("Release device");
                        device.Dispose();
                        device = null;
                    }
                }
            } finally {
                // Reaching the timeout limit without a cancel error skips Close and Dispose on the
                // SenseManager and cleans up the whole session instead. Fewer timeouts, or an
                // aborted acquire, take the normal release path. This handler is invoked without a
                // null check, so it needs a subscriber on that path.
                if (this.timeouts < 5 || this.cancelError) {
                    Logger.Debug("Release SenseManager");
                    senseManager?.Close();
                    senseManager?.Dispose();
                    senseManager = null;
                } else {
                    // in this case it is likely that the Sense Manager crashed and should not be called again
                    Logger.Error("Timeout Error occured while scanning. Cleanup Session and return to main screen");
                    SessionManager.Instance.CleanUp();
                    OnStatusUpdateHandler.Invoke("Sorry, something went wrong during the scan: Your camera stream timed out. Please try again. If the problem continues to occur, try restarting Block Creator and refer to the manual or our online support for further troubleshooting.", true);
                }

                // Resetting stop lets a later call enter its loop; until then StopScanning has no
                // effect on a new session.
                this.stop = false;
                Logger.Info("Stop streaming");
            }
        }

        /// <summary>
        /// Raised by FPSTimer about once per second while scanning, with the number of frames
        /// counted in that window.
        /// </summary>
        private void Timer_OnFrameEvent(int fps) {
            this.OnStatusUpdateHandler?.Invoke("Scanning (" + fps + " fps)", false);
        }

        /// <summary>
        /// The loop sees the flag only after its current AcquireFrame call returns, and no mesh is
        /// saved.
        /// </summary>
        internal void StopScanning() {
            Logger.Debug("Stop scanning without result");
            stop = true;
        }

        /// <summary>
        /// MeshFilename is set before the flags so the loop has it when it acts on
        /// IsSavingRequested.
        /// </summary>
        internal void StopScanning(string filename) {
            Logger.Debug("Stop scanning successful scan");
            this.MeshFilename = filename;
            this.IsSavingRequested = true;
            stop = true;
        }
    }

    public class ObjSave
    {
        /// <summary>
        /// Reconstructs the scan into an OBJ file and returns true only when Reconstruct reports a
        /// non-negative status. A null onStatusUpdate is allowed, since every report is
        /// null-checked. The exact filename "c" skips reconstruction, reports "Canceled" and
        /// returns false.
        /// </summary>
        public static bool SaveMesh(Scan3D scan, string filename, StatusUpdateHandler onStatusUpdate)
        {
            if (onStatusUpdate != null) onStatusUpdate("Saving...", false);
            bool result = false;

            if (filename != "c")
            {
                if (onStatusUpdate != null) onStatusUpdate("Saving " + filename + "...", false);
                Status status = scan.Reconstruct(FileFormat.OBJ, filename);
                // Write failures and missing data get their own messages; any other error status
                // is shown as is, and the method returns false in every one of these cases.
                if (status < Status.STATUS_NO_ERROR)
                {
                    if (status == Status.STATUS_FILE_WRITE_FAILED)
                    {
                        if (onStatusUpdate != null) onStatusUpdate("Error: Write failed to " + filename + " Exiting...", false);
                    }
                    else if (status == Status.STATUS_DATA_UNAVAILABLE)
                    {
                        if (onStatusUpdate != null) onStatusUpdate("Status: No data captured", false);
                    }
                    else if (onStatusUpdate != null) onStatusUpdate("Error: " + status, false);
                }
                else
                {
                    if (onStatusUpdate != null) onStatusUpdate(filename + " saved.", false);
                    result = true;
                }
            }
            else
            {
                if (onStatusUpdate != null) onStatusUpdate("Canceled", false);
            }

            return result;
        }
    }
}

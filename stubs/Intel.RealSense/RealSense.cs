// Stand-in for the Intel RealSense SDK and the SR300 depth camera, which no registry serves.
// It offers only the members Block Creator calls: one SR300 video-capture implementation with one
// device, a few colour and depth profiles, and frames paced at the selected colour frame rate.
// The scan module that uses it is in Scan3D.cs.
using System;
using System.Threading;

namespace Intel.RealSense
{
    public enum Status
    {
        STATUS_NO_ERROR = 0,
        STATUS_FEATURE_UNSUPPORTED = -1,
        STATUS_ITEM_UNAVAILABLE = -3,
        STATUS_DATA_UNAVAILABLE = -6,
        STATUS_EXEC_ABORTED = -17,
        STATUS_EXEC_TIMEOUT = -19,
        STATUS_FILE_WRITE_FAILED = -21,
    }

    public static class StatusExtension
    {
        public static bool IsError(this Status status)
        {
            return status < Status.STATUS_NO_ERROR;
        }
    }

    public enum ImplGroup
    {
        IMPL_GROUP_SENSOR = 2,
    }

    public enum ImplSubgroup
    {
        IMPL_SUBGROUP_VIDEO_CAPTURE = 1,
    }

    public enum DeviceModel
    {
        DEVICE_MODEL_GENERIC = 0,
        DEVICE_MODEL_SR300 = 0x0020000A,
    }

    public enum DeviceOrientation
    {
        DEVICE_ORIENTATION_USER_FACING = 1,
        DEVICE_ORIENTATION_REAR_FACING = 2,
        DEVICE_ORIENTATION_WORLD_FACING = 2,
    }

    [Flags]
    public enum StreamType
    {
        STREAM_TYPE_COLOR = 0x0001,
        STREAM_TYPE_DEPTH = 0x0002,
    }

    [Flags]
    public enum StreamOption
    {
        STREAM_OPTION_UNRECTIFIED = 0x00010000,
        STREAM_OPTION_DEPTH_CONFIDENCE = 0x00020000,
    }

    /// <summary>
    /// Names start with PIXEL_FORMAT_, 13 characters that the program cuts off for its menus.
    /// </summary>
    public enum PixelFormat
    {
        PIXEL_FORMAT_RGB24 = 0x00020000,
        PIXEL_FORMAT_RGB32 = 0x00020001,
        PIXEL_FORMAT_DEPTH = 0x00040000,
    }

    public enum ImageAccess
    {
        ACCESS_READ = 1,
    }

    public delegate void OnDeviceListChangedDelegate(object sender, EventArgs args);

    public class ImplDesc
    {
        public ImplGroup group;
        public ImplSubgroup subgroup;
        public int iuid;
        public string friendlyName;
        public int[] cuids = new int[4];
    }

    public struct SizeI32
    {
        public int width;
        public int height;
    }

    public struct RangeF32
    {
        public float min;
        public float max;
    }

    public struct ImageInfo
    {
        public int width;
        public int height;
        public PixelFormat format;
    }

    public class DeviceInfo
    {
        public string name;
        public DeviceModel model;
        public int duid;
        public int didx;
        public StreamType streams;
        public DeviceOrientation orientation;
    }

    public class StreamProfile
    {
        public ImageInfo imageInfo;
        public RangeF32 frameRate;
        public StreamOption options;

        internal StreamProfile(PixelFormat format, int width, int height, float fps, StreamOption options = 0)
        {
            imageInfo = new ImageInfo { width = width, height = height, format = format };
            frameRate = new RangeF32 { min = fps, max = fps };
            this.options = options;
        }
    }

    public class StreamProfileSet
    {
        public StreamProfile color;
        public StreamProfile depth;

        /// <summary>
        /// Any type other than colour gives the depth profile; the SDK's profile set also holds
        /// infrared and other streams.
        /// </summary>
        public StreamProfile this[StreamType type]
        {
            get { return type == StreamType.STREAM_TYPE_COLOR ? color : depth; }
        }
    }

    public class Session : IDisposable
    {
        internal const int CameraId = 0x5333;

        public static Session CreateInstance()
        {
            return new Session();
        }

        /// <summary>
        /// The one SR300 video-capture implementation at index 0; null after it or for another
        /// group.
        /// </summary>
        public ImplDesc QueryImpl(ImplDesc templat, int index)
        {
            // Returns one fixed description instead of enumerating installed implementations as
            // the RealSense SDK does.
            if (index != 0 || templat.group != ImplGroup.IMPL_GROUP_SENSOR || templat.subgroup != ImplSubgroup.IMPL_SUBGROUP_VIDEO_CAPTURE)
                return null;
            return new ImplDesc
            {
                group = templat.group,
                subgroup = templat.subgroup,
                iuid = CameraId,
                friendlyName = "Intel(R) RealSense(TM) 3D Camera SR300 Virtual Driver"
            };
        }

        public Status CreateImpl<T>(ImplDesc desc, out T impl) where T : class
        {
            // Only a Capture can be created here; any other type gives STATUS_ITEM_UNAVAILABLE.
            impl = desc != null && typeof(T) == typeof(Capture) ? new Capture() as T : null;
            return impl == null ? Status.STATUS_ITEM_UNAVAILABLE : Status.STATUS_NO_ERROR;
        }

        public SenseManager CreateSenseManager()
        {
            return SenseManager.CreateInstance();
        }

        /// <summary>
        /// Empty here; the SDK's Dispose releases the native instance.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Capture : IDisposable
    {
        /// <summary>
        /// The stand-in's one device never changes, so the event is never raised.
        /// </summary>
        public event OnDeviceListChangedDelegate DeviceListChanged { add { } remove { } }

        internal static DeviceInfo SR300()
        {
            return new DeviceInfo
            {
                name = "Intel(R) RealSense(TM) 3D Camera SR300",
                model = DeviceModel.DEVICE_MODEL_SR300,
                duid = Session.CameraId,
                didx = 0,
                streams = StreamType.STREAM_TYPE_COLOR | StreamType.STREAM_TYPE_DEPTH,
                orientation = DeviceOrientation.DEVICE_ORIENTATION_USER_FACING
            };
        }

        public Status QueryDeviceInfo(int didx, ref DeviceInfo dinfo)
        {
            if (didx != 0) return Status.STATUS_ITEM_UNAVAILABLE;
            dinfo = SR300();
            return Status.STATUS_NO_ERROR;
        }

        public Device CreateDevice(int didx)
        {
            return didx == 0 ? new Device(SR300()) : null;
        }

        public void Dispose()
        {
        }
    }

    public class Device : IDisposable
    {
        private static readonly StreamProfile[] ColorProfiles =
        {
            new StreamProfile(PixelFormat.PIXEL_FORMAT_RGB24, 640, 480, 30),
            new StreamProfile(PixelFormat.PIXEL_FORMAT_RGB32, 1280, 720, 30),
            new StreamProfile(PixelFormat.PIXEL_FORMAT_RGB24, 1280, 720, 30),
        };

        private static readonly StreamProfile[] DepthProfiles =
        {
            new StreamProfile(PixelFormat.PIXEL_FORMAT_DEPTH, 640, 480, 30, StreamOption.STREAM_OPTION_DEPTH_CONFIDENCE),
            new StreamProfile(PixelFormat.PIXEL_FORMAT_DEPTH, 640, 480, 60),
            new StreamProfile(PixelFormat.PIXEL_FORMAT_DEPTH, 640, 480, 30),
        };

        public DeviceInfo DeviceInfo { get; }
        /// <summary>
        /// Plain properties here; in the SDK these settings are sent to the camera.
        /// </summary>
        public bool ColorAutoExposure { get; set; } = true;
        public bool ColorAutoWhiteBalance { get; set; } = true;

        internal Device(DeviceInfo info)
        {
            DeviceInfo = info;
        }

        public Status QueryStreamProfileSet(StreamType type, int index, ref StreamProfileSet profiles)
        {
            var list = type == StreamType.STREAM_TYPE_COLOR ? ColorProfiles : DepthProfiles;
            if (index < 0 || index >= list.Length) return Status.STATUS_ITEM_UNAVAILABLE;
            if (type == StreamType.STREAM_TYPE_COLOR) profiles.color = list[index];
            else profiles.depth = list[index];
            return Status.STATUS_NO_ERROR;
        }

        public void Dispose()
        {
        }
    }

    public class CaptureManager
    {
        internal DeviceInfo deviceFilter;
        internal StreamProfileSet profileFilter;

        public Device Device { get; internal set; }

        public void FilterByDeviceInfo(DeviceInfo dinfo)
        {
            deviceFilter = dinfo;
        }

        public void FilterByStreamProfiles(StreamProfileSet profiles)
        {
            profileFilter = profiles;
        }
    }

    public class SenseManager : IDisposable
    {
        public CaptureManager CaptureManager { get; } = new CaptureManager();

        public static SenseManager CreateInstance()
        {
            return new SenseManager();
        }

        /// <summary>
        /// Opens the device that the filter names, or the SR300 when there is no filter.
        /// </summary>
        public Status Init()
        {
            // Needs no camera: the profile filter is ignored and it succeeds unless the device
            // filter names another model, whereas the SDK fails when no matching camera is
            // connected.
            var info = CaptureManager.deviceFilter ?? Capture.SR300();
            if (info.model != DeviceModel.DEVICE_MODEL_SR300) return Status.STATUS_ITEM_UNAVAILABLE;
            CaptureManager.Device = new Device(info);
            return Status.STATUS_NO_ERROR;
        }

        /// <summary>
        /// Waits one frame interval of the selected colour profile (30 fps without one).
        /// </summary>
        public Status AcquireFrame(bool ifall, int timeout)
        {
            // Ignores ifall and timeout and never fails; it only sleeps one frame interval, 33 ms
            // for 30 fps, while the SDK waits for real samples.
            float fps = CaptureManager.profileFilter?.color?.frameRate.max ?? 30;
            Thread.Sleep((int)(1000 / (fps > 0 ? fps : 30)));
            return Status.STATUS_NO_ERROR;
        }

        public void ReleaseFrame()
        {
        }

        public void Close()
        {
            CaptureManager.Device = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class ImageData
    {
        internal byte[] buffer;
        public int[] pitches;

        /// <summary>
        /// Ignores plane and copies from the buffer's start; a size beyond the buffer leaves the
        /// rest zero.
        /// </summary>
        public byte[] ToByteArray(int plane, int size)
        {
            var bytes = new byte[size];
            Array.Copy(buffer, bytes, Math.Min(size, buffer.Length));
            return bytes;
        }
    }

    /// <summary>
    /// A preview frame: a plain generated picture, 4 bytes a pixel (blue, green, red, unused).
    /// </summary>
    public class Image : IDisposable
    {
        private readonly byte[] pixels;

        public ImageInfo Info { get; }

        /// <summary>
        /// Fills a generated pattern instead of camera data: blue grows down the rows, red across
        /// the columns, and green shifts with frame.
        /// </summary>
        internal Image(int width, int height, int frame)
        {
            Info = new ImageInfo { width = width, height = height, format = PixelFormat.PIXEL_FORMAT_RGB32 };
            pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    pixels[i] = (byte)(255 * y / height);
                    pixels[i + 1] = (byte)((x + frame) % 256);
                    pixels[i + 2] = (byte)(255 * x / width);
                }
            }
        }

        public Status AcquireAccess(ImageAccess access, PixelFormat format, out ImageData data)
        {
            data = null;
            // Only RGB32 is offered; the SDK converts to other requested formats, which fail here
            // with STATUS_FEATURE_UNSUPPORTED.
            if (format != PixelFormat.PIXEL_FORMAT_RGB32) return Status.STATUS_FEATURE_UNSUPPORTED;
            data = new ImageData { buffer = pixels, pitches = new[] { Info.width * 4 } };
            return Status.STATUS_NO_ERROR;
        }

        public Status ReleaseAccess(ImageData data)
        {
            return Status.STATUS_NO_ERROR;
        }

        public void Dispose()
        {
        }
    }

    public struct StreamDesc
    {
        public SizeI32 sizeMax;
        public RangeF32 frameRate;
    }

    public struct StreamDescSet
    {
        public StreamDesc color;
        public StreamDesc depth;
    }

    public struct DataDesc
    {
        public StreamDescSet streams;
    }

    /// <summary>
    /// The capture profiles that the scan module accepts.
    /// </summary>
    public class VideoModule : IDisposable
    {
        private static readonly int[][] Profiles =
        {
            // colour width, height, fps; depth width, height, fps
            new[] { 1280, 720, 30, 640, 480, 30 },
            new[] { 640, 480, 30, 640, 480, 30 },
        };

        public Status QueryCaptureProfile(int index, ref DataDesc desc)
        {
            if (index < 0 || index >= Profiles.Length) return Status.STATUS_ITEM_UNAVAILABLE;
            var p = Profiles[index];
            desc.streams.color = new StreamDesc { sizeMax = new SizeI32 { width = p[0], height = p[1] }, frameRate = new RangeF32 { min = p[2], max = p[2] } };
            desc.streams.depth = new StreamDesc { sizeMax = new SizeI32 { width = p[3], height = p[4] }, frameRate = new RangeF32 { min = p[5], max = p[5] } };
            return Status.STATUS_NO_ERROR;
        }

        public void Dispose()
        {
        }
    }
}

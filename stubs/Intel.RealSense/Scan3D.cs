// Stand-in for the Intel RealSense SDK's 3D scan module (Intel.RealSense.Scan), which no registry
// serves. The stand-in camera "sees" the Wavefront OBJ mesh named by the environment variable
// REALSENSE_SCENE: Reconstruct writes that mesh, and with the TEXTURE option also the material file
// the mesh names and that file's map_Kd image, named after the written mesh. Preview frames are
// plain generated pictures.
using System;
using System.IO;

namespace Intel.RealSense.Scan
{
    public enum ScanningMode
    {
        VARIABLE = 0,
        OBJECT_ON_PLANAR_SURFACE_DETECTION = 1,
        FACE = 2,
        HEAD = 3,
        BODY = 4,
    }

    [Flags]
    public enum ReconstructionOption
    {
        NONE = 0,
        SOLID = 1,
        TEXTURE = 2,
        LANDMARKS = 4,
    }

    public enum FileFormat
    {
        OBJ = 0,
    }

    public enum AlertEvent
    {
        ALERT_IN_RANGE,
        ALERT_TOO_CLOSE,
        ALERT_TOO_FAR,
        ALERT_TRACKING,
        ALERT_LOST_TRACKING,
        ALERT_SUFFICIENT_STRUCTURE,
        ALERT_INSUFFICIENT_STRUCTURE,
        ALERT_FACE_DETECTED,
        ALERT_FACE_NOT_DETECTED,
        ALERT_FACE_X_IN_RANGE,
        ALERT_FACE_X_TOO_FAR_LEFT,
        ALERT_FACE_X_TOO_FAR_RIGHT,
        ALERT_FACE_Y_IN_RANGE,
        ALERT_FACE_Y_TOO_FAR_UP,
        ALERT_FACE_Y_TOO_FAR_DOWN,
        ALERT_FACE_Z_IN_RANGE,
        ALERT_FACE_Z_TOO_CLOSE,
        ALERT_FACE_Z_TOO_FAR,
        ALERT_FACE_YAW_IN_RANGE,
        ALERT_FACE_YAW_TOO_FAR_LEFT,
        ALERT_FACE_YAW_TOO_FAR_RIGHT,
        ALERT_FACE_PITCH_IN_RANGE,
        ALERT_FACE_PITCH_TOO_FAR_UP,
        ALERT_FACE_PITCH_TOO_FAR_DOWN,
    }

    public class Configuration
    {
        public ScanningMode mode;
        public ReconstructionOption options;
        public bool flopPreviewImage;
        public int maxTriangles;
        public int maxVertices;
        public bool startScan;
    }

    public struct AlertData
    {
        public AlertEvent label;
    }

    public class Scan3D : IDisposable
    {
        public class AlertEventArgs : EventArgs
        {
            public AlertData data;
        }

        public event EventHandler<AlertEventArgs> OnAlert;

        private readonly SenseManager senseManager;
        private Configuration configuration = new Configuration();
        private int frames;

        private Scan3D(SenseManager senseManager)
        {
            this.senseManager = senseManager;
        }

        public static Scan3D Activate(SenseManager senseManager)
        {
            return senseManager == null ? null : new Scan3D(senseManager);
        }

        public T QueryInstance<T>() where T : class
        {
            return typeof(T) == typeof(VideoModule) ? new VideoModule() as T : null;
        }

        public Status SetConfiguration(Configuration config)
        {
            configuration = config;
            return Status.STATUS_NO_ERROR;
        }

        public bool IsScanning()
        {
            return configuration.startScan;
        }

        /// <summary>
        /// A new picture of the selected colour size for each frame. The first one also reports
        /// that the scene is in range with enough structure, and in face mode that a face is seen.
        /// </summary>
        public Image PreviewImage
        {
            get
            {
                var profile = senseManager.CaptureManager.profileFilter?.color;
                var image = new Image(profile?.imageInfo.width ?? 640, profile?.imageInfo.height ?? 480, frames);
                if (frames++ == 0)
                {
                    Alert(AlertEvent.ALERT_IN_RANGE);
                    Alert(AlertEvent.ALERT_SUFFICIENT_STRUCTURE);
                    if (configuration.mode == ScanningMode.FACE) Alert(AlertEvent.ALERT_FACE_DETECTED);
                }
                return image;
            }
        }

        private void Alert(AlertEvent label)
        {
            OnAlert?.Invoke(this, new AlertEventArgs { data = new AlertData { label = label } });
        }

        /// <summary>
        /// Writes the scene's mesh to filename; with TEXTURE, also its material file and texture.
        /// </summary>
        public Status Reconstruct(FileFormat format, string filename)
        {
            var scene = Environment.GetEnvironmentVariable("REALSENSE_SCENE");
            if (string.IsNullOrEmpty(scene) || !File.Exists(scene)) return Status.STATUS_DATA_UNAVAILABLE;
            try
            {
                if ((configuration.options & ReconstructionOption.TEXTURE) == 0 || !WriteTextured(scene, filename))
                    File.Copy(scene, filename, true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return Status.STATUS_FILE_WRITE_FAILED;
            }
            return Status.STATUS_NO_ERROR;
        }

        /// <summary>
        /// When the scene names a material file, writes the scene, that file and its map_Kd image
        /// beside filename as name.obj, name.mtl and name plus the image's extension, with the
        /// mtllib and map_Kd lines naming the new files. False when the scene names no material file.
        /// </summary>
        private static bool WriteTextured(string scene, string filename)
        {
            var lines = File.ReadAllLines(scene);
            int mtllib = Array.FindIndex(lines, line => Keyword(line) == "mtllib");
            if (mtllib < 0) return false;
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            var name = Path.GetFileNameWithoutExtension(filename);
            var mtlFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(scene)), Argument(lines[mtllib]));
            var material = File.ReadAllLines(mtlFile);
            for (int i = 0; i < material.Length; i++)
            {
                if (Keyword(material[i]) != "map_Kd") continue;
                var image = Path.Combine(Path.GetDirectoryName(mtlFile), Argument(material[i]));
                var copy = name + Path.GetExtension(image);
                File.Copy(image, Path.Combine(dir, copy), true);
                material[i] = "map_Kd " + copy;
            }
            File.WriteAllLines(Path.Combine(dir, name + ".mtl"), material);
            lines[mtllib] = "mtllib " + name + ".mtl";
            File.WriteAllLines(filename, lines);
            return true;
        }

        private static string Keyword(string line)
        {
            return line.Trim().Split(' ', '\t')[0];
        }

        private static string Argument(string line)
        {
            return line.Trim().Substring(Keyword(line).Length).Trim();
        }

        public void Dispose()
        {
            OnAlert = null;
        }
    }
}

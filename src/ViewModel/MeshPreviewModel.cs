/*
 * Loads a mesh file through HelixToolkit's ModelImporter and builds one Transform3DGroup that
 * first centres the mesh and fits it to a fixed size, then applies user scale, X, Y and Z
 * rotations and a user translation. Those user transforms are also kept in fields, so
 * TransformCommand, the Set/Get methods and ResetTransform change the rendered pose by mutating
 * them in place and then raising Transform and ModelMesh notifications. Until ViewScannedModel has
 * run, Transform and those fields are null, and the transform methods leave the pose unchanged.
 * File helpers find every file whose name starts with a mesh's base name, to copy such sets
 * between a folder and the temp directory or delete them.
 */
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using System.Windows;
using HelixToolkit.Wpf;
using System.Threading.Tasks;
using System;
using System.Windows.Media;
using System.Windows.Input;
using Creative.MinecraftScan.Commands;
using GalaSoft.MvvmLight.Command;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using log4net;
using SMedia3D = System.Windows.Media.Media3D;
using SInput = System.Windows.Input;

namespace Creative.MinecraftScan.ViewModel
{
    public class MeshPreviewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Log

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Model  

        /// <summary>
        /// Set by the constructor to the default export path in the temp directory and replaced by
        /// any non-empty filename given to ViewScannedModel. GetTempFiles derives its search
        /// directory and name pattern from it.
        /// </summary>
        private string meshFileName;

        /// <summary>
        /// The setter raises no notification, so ViewScannedModel and ResetMeshModel raise
        /// ModelMesh themselves after assigning it.
        /// </summary>
        public Model3D ModelMesh { get; set; }
        public Transform3D Transform { get; set; }

        public string GetMeshFileName()
        {
            return meshFileName;
        }

        #endregion

        #region Commands

        public RelayCommand<TransformCommandParams> TransformCommand { get; set; }

        private bool adjusting = true;
        public bool Adjusting
        {
            get
            {
                return adjusting;
            }
            set
            {
                adjusting = value;
                RaisePropertyChanged(() => Adjusting);
            }
        }

        #endregion

        /// <summary>
        /// Captures the dispatcher of the thread that constructs this view model; LoadModel passes
        /// it to ModelImporter.Load.
        /// </summary>
        protected readonly Dispatcher mainThreadDispatcher = Dispatcher.CurrentDispatcher;

        public MeshPreviewModel()
        {
            // GetExportName yields a name like "My_App_Export.obj" for an assembly named "My App",
            // which is combined with the user's temp path.
            meshFileName = GetDefaultExportName();
            // CanExecute returns Adjusting, so transform drags are refused while Adjusting is
            // false.
            TransformCommand = new RelayCommand<TransformCommandParams>(this.TransformModel, (p) => Adjusting);
        }

        /// <summary>
        /// Show a scanned model in 3d viewport
        /// </summary>
        /// <param name="filename">
        /// The scanned block .obj file.
        /// </param>
        /// <param name="basicScale">
        /// Model size to be scale to
        /// </param>
        public void ViewScannedModel(string filename = null, double basicScale = 16)
        {
            // A null or empty argument keeps the current meshFileName, so calling with no
            // arguments reloads the last mesh, or the default export file.
            if (!string.IsNullOrEmpty(filename)) meshFileName = filename;
            if (meshFileName == null) return;
            Logger.Debug($"View scanned model with filename: {meshFileName}");
            ModelMesh = LoadModel(meshFileName);
            Logger.Debug("Model imported, set transform");
            Rect3D bounds = ModelMesh.Bounds;

            // Prepare scale transformation to fit a basicScale
            double finalScale = basicScale;
            // Example: bounds of 32 by 16 by 8 with basicScale 16 give maxBoundSize 32 and
            // finalScale 0.5, so the longest side becomes 16 units.
            double maxBoundSize = Math.Max(Math.Max(bounds.SizeX, bounds.SizeY), bounds.SizeZ);
            finalScale = finalScale / maxBoundSize;

            // Adjust model offset to be centred in the viewport                 
            double translateX = -(bounds.X + bounds.SizeX / 2);
            // Moves the bounds centre to the origin. Example: X 2 and SizeX 4 put the centre at 4,
            // so translateX is -4.
            double translateY = -(bounds.Y + bounds.SizeY / 2);
            double translateZ = -(bounds.Z + bounds.SizeZ / 2);

            // Children apply in insertion order: centring, then fitting scale, then user scale,
            // the X, Y and Z rotations, and finally user translation. Because of this, user
            // rotations pivot around the mesh centre and the user offset is not scaled.
            Transform3DGroup transformGroup = new Transform3DGroup();

            Transform3D translate = new TranslateTransform3D
            {
                OffsetX = translateX,
                OffsetY = translateY,
                OffsetZ = translateZ
            };
            transformGroup.Children.Add(translate);

            // Scale the model to fit a bound max scale finalScale
            Transform3D scale = new ScaleTransform3D
            {
                ScaleX = finalScale,
                ScaleY = finalScale,
                ScaleZ = finalScale,
            };
            transformGroup.Children.Add(scale);

            // Prepare scale transformation for user interaction            
            ScaleTransform3D = new ScaleTransform3D();
            transformGroup.Children.Add(ScaleTransform3D);

            // Define axis rotation
            RotationTransformX = new RotateTransform3D(
                new AxisAngleRotation3D(new SMedia3D.Vector3D(1, 0, 0), 0)
            );
            transformGroup.Children.Add(RotationTransformX);

            RotationTransformY = new RotateTransform3D(
                new AxisAngleRotation3D(new SMedia3D.Vector3D(0, 1, 0), 0)
            );
            transformGroup.Children.Add(RotationTransformY);

            RotationTransformZ = new RotateTransform3D(
                new AxisAngleRotation3D(new SMedia3D.Vector3D(0, 0, 1), 0)
            );
            transformGroup.Children.Add(RotationTransformZ);

            // Prepare translate transformation for user interaction   
            TranslateTransform3D = new TranslateTransform3D();
            transformGroup.Children.Add(TranslateTransform3D);

            Transform = transformGroup;
            RaisePropertyChanged(() => Transform);
            RaisePropertyChanged(() => ModelMesh);
            Logger.Debug("Model loaded successfully");
        }

        internal ScaleTransform3D ScaleTransform3D;
        internal TranslateTransform3D TranslateTransform3D;
        internal RotateTransform3D RotationTransformX;
        internal RotateTransform3D RotationTransformY;
        internal RotateTransform3D RotationTransformZ;

        public void TransformModel(TransformCommandParams param)
        {
            if (param.type == TransformType.Translate)
            {
                TranslateModel(param);
            }
            else if (param.type == TransformType.Scale)
            {
                ScaleModel(param);
            }
            else if (param.type == TransformType.Rotate)
            {
                RotateModel(param);
            }
        }

        /// <summary>
        /// Move the model on the screen
        /// </summary>        
        public void TranslateModel(TransformCommandParams param)
        {
            // The drag distance is scaled by 0.1. Its Y part moves along the forward direction;
            // its X part moves along the sideward direction with the X and Y components negated
            // and Z kept as is.
            Vector3D perpendicularDirection = param.SidewardDirection;
            Vector3D tangentialDirection = param.ForwardDirection;
            Vector distance = param.Distance;

            Vector3D translateVertical = distance.Y * new Vector3D(tangentialDirection.X, tangentialDirection.Y, tangentialDirection.Z) * 0.1;
            Vector3D translateHorizontal = distance.X * new Vector3D(-perpendicularDirection.X, -perpendicularDirection.Y, perpendicularDirection.Z) * 0.1;
            Vector3D relevantTranslation;
            // Only the longer candidate is applied, so each drag step moves along one direction.
            // When the lengths are equal, Max returns the vertical length and the vertical move
            // wins. Example: distance (3, 10) with unit directions gives lengths 1.0 and 0.3, so
            // the vertical move applies with the SizeNS cursor.
            if (Math.Max(translateVertical.Length, translateHorizontal.Length) == translateVertical.Length)
            {
                relevantTranslation = translateVertical;
                // The cursor override is not cleared in this method.
                Mouse.OverrideCursor = Cursors.SizeNS;
            }
            else
            {
                relevantTranslation = translateHorizontal;
                Mouse.OverrideCursor = Cursors.SizeWE;
            }

            if (Transform is Transform3DGroup transformGroup)
            {
                if (TranslateTransform3D is TranslateTransform3D translateTransform)
                {
                    // Offsets accumulate, so each command adds to the translation already present.
                    translateTransform.OffsetX += relevantTranslation.X;
                    translateTransform.OffsetY += relevantTranslation.Y;
                    translateTransform.OffsetZ += relevantTranslation.Z;
                    RaisePropertyChanged(() => Transform);
                    RaisePropertyChanged(() => ModelMesh);
                }
            }
        }

        /// <summary>
        /// Rotate the model on the screen
        /// </summary>
        /// <param name="param"></param>
        public void RotateModel(TransformCommandParams param)
        {
            AxisAngleRotation3D rotation;

            Vector3D perpendicularDirection = param.SidewardDirection;
            Vector3D tangentialDirection = param.ForwardDirection;
            Vector distance = param.Distance;

            // Length is the sum of the components, not the vector length. A unit direction along a
            // negative axis is flipped onto the positive axis with the angle sign reversed.
            // Example: sideward (0, -1, 0) gives length -1, axis (0, 1, 0) and angle +distance.Y.
            // This lets the axis match one of the three fixed rotations. A direction not along a
            // single axis matches none of them, and no rotation changes.
            double length = perpendicularDirection.X + perpendicularDirection.Y + perpendicularDirection.Z;
            AxisAngleRotation3D rotateVertical = new AxisAngleRotation3D(perpendicularDirection * length, distance.Y * -length);
            length = tangentialDirection.X + tangentialDirection.Y + tangentialDirection.Z;
            AxisAngleRotation3D rotateHorizontal = new AxisAngleRotation3D(tangentialDirection * length, distance.X * -length);

            // Ties go to the horizontal rotation because the comparison is strict. Example:
            // distance (5, -5) rotates about the forward axis.
            if (Math.Abs(distance.Y) > Math.Abs(distance.X))
            {
                rotation = rotateVertical;
                Mouse.OverrideCursor = Cursors.SizeNS;
            }
            else
            {
                rotation = rotateHorizontal;
                Mouse.OverrideCursor = Cursors.SizeWE;
            }

            if (Transform is Transform3DGroup transformGroup)
            {
                // Matches the rotation whose axis exactly equals the chosen axis. SingleOrDefault
                // throws if more than one matches, and ViewScannedModel adds exactly one rotation
                // per axis. The angle, in degrees, accumulates across commands.
                if (transformGroup.Children.Where(c => c is RotateTransform3D).Select(rt => rt as RotateTransform3D).Select(rt => rt.Rotation).Where(rot => {
                    AxisAngleRotation3D axisRotation = rot as AxisAngleRotation3D;
                    return axisRotation is AxisAngleRotation3D && axisRotation.Axis == rotation.Axis;
                }).SingleOrDefault() is AxisAngleRotation3D aAR)
                {
                    aAR.Angle += rotation.Angle;
                }
                // Notifications are raised even when no axis matched and nothing changed.
                RaisePropertyChanged(() => Transform);
                RaisePropertyChanged(() => ModelMesh);
            }
        }

        /// <summary>
        /// Scale the model on the screen
        /// </summary>
        /// <param name="param"></param>
        public void ScaleModel(TransformCommandParams param)
        {
            Vector distance = param.Distance;

            // Uses whichever drag component has the larger magnitude, with Y negated; a tie uses
            // -Y. The 0.01 factor and the multiplication by the current scale make each step
            // proportional to the present size.
            double delta = Math.Abs(distance.X) > Math.Abs(distance.Y) ? distance.X : -distance.Y;
            delta *= 0.01;
            Mouse.OverrideCursor = Cursors.SizeAll;

            if (Transform is Transform3DGroup transformGroup)
            {
                if (ScaleTransform3D is ScaleTransform3D scaleTransform)
                {
                    delta *= scaleTransform.ScaleX;
                    // A step is applied only if the result stays strictly between 0.01 and 10. A
                    // step that would cross either limit is dropped, not clamped. Example: ScaleX
                    // 2 and distance (0, -20) give delta 0.2 * 2 = 0.4, so the new scale is 2.4.
                    if (scaleTransform.ScaleX + delta < 10 && scaleTransform.ScaleX + delta > 0.01)
                    {
                        scaleTransform.ScaleX += delta;
                        scaleTransform.ScaleY += delta;
                        scaleTransform.ScaleZ += delta;
                        RaisePropertyChanged(() => Transform);
                        RaisePropertyChanged(() => ModelMesh);
                    }
                }
            }
        }

        /// <summary>
        /// Zeroes the three angles, sets scale 1 and offset zero. The centring and fitting
        /// transforms are untouched, so the model returns to its fitted view.
        /// </summary>
        public void ResetTransform()
        {
            SetAxisRotation(new AxisAngleRotation3D(new SMedia3D.Vector3D(1, 0, 0), 0));
            SetAxisRotation(new AxisAngleRotation3D(new SMedia3D.Vector3D(0, 1, 0), 0));
            SetAxisRotation(new AxisAngleRotation3D(new SMedia3D.Vector3D(0, 0, 1), 0));
            SetScale(1);
            SetTranslation(new SMedia3D.Vector3D(0, 0, 0));
        }

        public void SetTranslation(Vector3D translate)
        {
            if (Transform is Transform3DGroup transformGroup)
            {
                if (TranslateTransform3D is TranslateTransform3D translateTransform)
                {
                    translateTransform.OffsetX = translate.X;
                    translateTransform.OffsetY = translate.Y;
                    translateTransform.OffsetZ = translate.Z;
                    RaisePropertyChanged(() => Transform);
                    RaisePropertyChanged(() => ModelMesh);
                }
            }
        }

        /// <summary>
        /// The rotation's axis must exactly equal (1,0,0), (0,1,0) or (0,0,1) to match a group
        /// member. Unlike RotateModel, the angle replaces the current one instead of adding to it.
        /// </summary>
        public void SetAxisRotation(AxisAngleRotation3D rotation)
        {
            if (Transform is Transform3DGroup transformGroup)
            {
                if (transformGroup.Children.Where(c => c is RotateTransform3D).Select(rt => rt as RotateTransform3D).Select(rt => rt.Rotation).Where(rot => {
                     AxisAngleRotation3D axisRotation = rot as AxisAngleRotation3D;
                     return axisRotation is AxisAngleRotation3D && axisRotation.Axis == rotation.Axis;
                 }).SingleOrDefault() is AxisAngleRotation3D aAR)
                {
                    aAR.Angle = rotation.Angle;
                }
                RaisePropertyChanged(() => Transform);
                RaisePropertyChanged(() => ModelMesh);
            }
        }

        public void SetScale(double scale)
        {
            if (Transform is Transform3DGroup transformGroup)
            {
                if (ScaleTransform3D is ScaleTransform3D scaleTransform)
                {
                    scaleTransform.ScaleX = scale;
                    scaleTransform.ScaleY = scale;
                    scaleTransform.ScaleZ = scale;
                    RaisePropertyChanged(() => Transform);
                    RaisePropertyChanged(() => ModelMesh);
                }
            }
        }

        public double GetScale()
        {
            // Returns 0, not 1, before any model has been loaded.
            double scale = ScaleTransform3D?.ScaleX ?? 0;
            return scale;
        }

        public Vector3D GetTranslation()
        {
            if (TranslateTransform3D is TranslateTransform3D translateTransform)
                return new Vector3D(translateTransform.OffsetX, translateTransform.OffsetY, translateTransform.OffsetZ);
            return new Vector3D();
        }

        /// <summary>
        /// Angles are in degrees as stored in each AxisAngleRotation3D; an axis without a rotation
        /// yet reports 0.
        /// </summary>
        public Vector3D GetEulerAngles()
        {
            double angleRotateX = 0;
            double angleRotateY = 0;
            double angleRotateZ = 0;

            if (RotationTransformX != null && RotationTransformX.Rotation is AxisAngleRotation3D rotationX) angleRotateX = rotationX.Angle;
            if (RotationTransformY != null && RotationTransformY.Rotation is AxisAngleRotation3D rotationY) angleRotateY = rotationY.Angle;
            if (RotationTransformZ != null && RotationTransformZ.Rotation is AxisAngleRotation3D rotationZ) angleRotateZ = rotationZ.Angle;

            return new Vector3D(angleRotateX, angleRotateY, angleRotateZ);
        }

        /// <summary>
        /// Combines only the user-adjustable transforms, not the centring and fitting steps. The
        /// product order scale, rotations X·Y·Z, translation matches their order in the group, and
        /// WPF applies the left matrix first. Returns identity before load. The scale and translate
        /// fields are read without a null check, relying on ViewScannedModel creating them together
        /// with the rotations.
        /// </summary>
        public Matrix3D GetCurrentTransformation()
        {
            if (RotationTransformX == null || RotationTransformY == null || RotationTransformZ == null) return Matrix3D.Identity;
            var rotM = RotationTransformX.Value * RotationTransformY.Value * RotationTransformZ.Value;

            var scaleM = ScaleTransform3D.Value;
            var transM = TranslateTransform3D.Value;
            return scaleM * rotM * transM;
        }

        private Model3DGroup LoadModel(string model3DPath)
        {
            ModelImporter modelImporter = new ModelImporter();
            // Loads synchronously; the dispatcher is the one captured when this model was built.
            return modelImporter.Load(model3DPath, mainThreadDispatcher);
        }

        #region Release Data
        public async Task ResetMeshModel()
        {
            Logger.Info("Reset model and release texture");
            // Clears only the texture of the first child, and only when it is a GeometryModel3D
            // with a DiffuseMaterial using an ImageBrush. Other children are not touched. Indexing
            // Children[0] throws if the group is empty.
            if (ModelMesh is Model3DGroup mg && mg.Children[0] is GeometryModel3D ch &&
                ch.Material is DiffuseMaterial mat && mat.Brush is ImageBrush brush)
            {
                brush.ImageSource = null;
                GC.Collect();
            }
            ModelMesh = null;
            // The notification, second collection and temp-file deletion run on a thread-pool
            // thread, and the caller resumes after they finish. CleanUpTmpFiles logs IOExceptions;
            // other exceptions surface through the returned task.
            await Task.Run(() =>
            {
                RaisePropertyChanged(() => ModelMesh);
                GC.Collect();
                CleanUpTmpFiles();
            });
        }
        #endregion

        #region Mesh File Handling
        internal string GetExportName()
        {
            var filename = string.Empty;
            filename += typeof(MainViewModel).Assembly.GetName().Name;
            filename += "_Export";
            filename += ".obj";
            // Only spaces are replaced. Example: assembly "My App" gives "My_App_Export.obj".
            filename = filename.Replace(" ", "_");

            return filename;
        }

        private string GetDefaultExportName()
        {
            return Path.Combine(Path.GetTempPath(), GetExportName());
        }

        /// <summary>
        /// Copies every file sharing meshFileName's base name into path, overwriting existing
        /// copies. An IOException on one file is logged and the remaining files are still copied.
        /// </summary>
        internal void CopyTempFilesToDirectory(string path)
        {
            foreach (FileInfo file in GetTempFiles())
            {
                try
                {
                    file.CopyTo(Path.Combine(path, file.Name), true);
                }
                catch (IOException iox)
                {
                    Logger.Error($"Error copy tmp files to directory {path}, error: {iox}");
                }
            }
        }

        /// <summary>
        /// Example: "dir\block.obj" copies block.obj and any file starting with "block", such as
        /// block.mtl, into the temp directory. It returns the temp path of block.obj if that file
        /// exists afterwards, otherwise null.
        /// </summary>
        internal string CopyFilesToTempDirectory(string path)
        {
            foreach (FileInfo file in GetMeshFilesForName(path))
            {
                try
                {
                    string newfilepath = Path.Combine(Path.GetTempPath(), file.Name);
                    file.CopyTo(newfilepath, true);
                }
                catch (IOException iox)
                {
                    Logger.Error($"Error copy files {path} to tmp directory, error: {iox}");
                }
            }

            string tmpPath = Path.Combine(Path.GetTempPath(), new FileInfo(path).Name);
            if (File.Exists(tmpPath)) return tmpPath;
            else return null;
        }

        internal void CleanUpMeshFiles(string path)
        {
            // release existing files
            foreach (var file in GetMeshFilesForName(Path.Combine(path, GetExportName())))
            {
                string filepath = file.FullName;

                try
                {
                    File.Delete(filepath);
                }
                catch (IOException iox)
                {
                    Logger.Error($"Error clean up mesh files, error: {iox}");
                }
            }
        }

        private FileInfo[] GetMeshFilesForName(string filename)
        {
            // remove filetype
            string filenameWOutFiletype = filename;
            // Cuts at the last '.', then splits at the last separator into directory and name
            // prefix. Example: "C:\t\block.obj" gives directory "C:\t" and pattern "block*.*",
            // which also matches "block2.obj". A path without '.' or without a separator makes
            // Substring throw.
            filenameWOutFiletype = filenameWOutFiletype.Substring(0, filenameWOutFiletype.LastIndexOf("."));

            // Get directory and pattern from full filepath
            string dir = filenameWOutFiletype.Substring(0, filenameWOutFiletype.LastIndexOf(Path.DirectorySeparatorChar));
            string meshFilePattern = filenameWOutFiletype.Substring(filenameWOutFiletype.LastIndexOf(Path.DirectorySeparatorChar) + 1);

            DirectoryInfo dinfo = new DirectoryInfo(dir);
            // Search in directory for files related to this model: those whose names start with
            // its base name
            FileInfo[] files = dinfo.GetFiles(meshFilePattern + "*.*");

            return files;
        }
        private FileInfo[] GetTempFiles()
        {
            // remove filetype
            string filenameWOutFiletype = meshFileName;
            // Same derivation as GetMeshFilesForName, applied to meshFileName. The search
            // directory is whatever folder that path is in, which is the temp directory only while
            // meshFileName points there.
            filenameWOutFiletype = filenameWOutFiletype.Substring(0, filenameWOutFiletype.LastIndexOf("."));

            // Get directory and pattern from full filepath
            string dir = filenameWOutFiletype.Substring(0, filenameWOutFiletype.LastIndexOf(Path.DirectorySeparatorChar));
            string meshFilePattern = filenameWOutFiletype.Substring(filenameWOutFiletype.LastIndexOf(Path.DirectorySeparatorChar) + 1);

            DirectoryInfo dinfo = new DirectoryInfo(dir);
            // Search in directory for files related to this model: those whose names start with
            // its base name
            FileInfo[] files = dinfo.GetFiles(meshFilePattern + "*.*");

            return files;
        }
        internal void CleanUpTmpFiles()
        {
            // Deletes every matching file, including the mesh itself. An IOException on one file
            // is logged and deletion continues with the rest.
            foreach (var file in GetTempFiles())
            {
                string filepath = file.FullName;

                Logger.Debug($"Clean up file: {filepath}");
                try
                {
                    file.Delete();
                }
                catch (IOException iox)
                {
                    Logger.Error($"Error releasing tmp files: {iox}");
                }
            }
        }
        #endregion
    }
}

/*
 * Keeps a list of voxels and a WPF 3D model group built from it. Each add, remove or clear
 * rebuilds the whole group in UpdateModel on the dispatcher thread captured at construction. The
 * rebuild also refills ModelToVoxel, which maps each mesh back to its voxel, and OriginalMaterial.
 * Hit-tested meshes are looked up in ModelToVoxel to add a neighbour, remove, preview or highlight
 * a voxel. Single edits set IsDirty, while bulk loads clear it.
 */
using Creative.MinecraftScan.Model;
using Creative.MinecraftScan.Utils;
using GalaSoft.MvvmLight;
using HelixToolkit.Wpf;
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Creative.MinecraftScan.ViewModel
{
    public class VoxelPreviewViewModel : ViewModelBase, IVoxelHolder
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Captured at construction, so the view model must be created on the UI thread that owns
        /// the 3D model.
        /// </summary>
        protected readonly Dispatcher mainThreadDispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Black diffuse plus an emissive SelectColor brush; it is frozen so one instance can be
        /// shared by every selected mesh.
        /// </summary>
        private MaterialGroup HighlightedMaterial;
        /// <summary>
        /// The mesh whose material HighlightVoxel last replaced; its original material is restored
        /// on the next call.
        /// </summary>
        private Model3D HighlightedVoxel;
        /// <summary>
        /// Used for hand-added voxels and the preview voxel; it keeps the enum's default value
        /// until set.
        /// </summary>
        public VoxelResolution VoxelResolution;

        public VoxelPreviewViewModel()
        {
            CurrentColor = Colors.White;
            Model = new Model3DGroup();
            Voxels = new List<Voxel>();
            ModelToVoxel = new Dictionary<Model3D, Voxel>();
            OriginalMaterial = new Dictionary<Model3D, Material>();
            HighlightedMaterial = new MaterialGroup();
            HighlightedMaterial.Children.Add(new DiffuseMaterial(new SolidColorBrush(Colors.Black)));
            HighlightedMaterial.Children.Add(new EmissiveMaterial(Utility.GetColor(ResourceIds.SelectColor)));
            HighlightedMaterial.Freeze();
            UpdateModel();
        }

        public bool IsDirty { get; set; }

        public List<Voxel> Voxels { get; set; }

        public Color CurrentColor { get; set; }

        public Model3DGroup Model { get; set; }

        public Dictionary<Model3D, Voxel> ModelToVoxel { get; private set; }

        public Dictionary<Model3D, Material> OriginalMaterial { get; private set; }

        public Model3D PreviewModel { get; set; }

        public bool IsExtendedResolution()
        {
            return VoxelResolution == VoxelResolution.Extended;
        }

        /// <summary>
        /// Invoke blocks until the rebuild finishes. Every mesh is created anew, so Model3D
        /// references from an earlier rebuild no longer match any ModelToVoxel key.
        /// </summary>
        public void UpdateModel()
        {
            mainThreadDispatcher.Invoke(() =>
            {
                Logger.Debug($"Updating model, voxel count: {Voxels.Count}");
                Model.Children.Clear();
                ModelToVoxel.Clear();
                OriginalMaterial.Clear();
                foreach (var v in Voxels)
                {
                    var modelVoxel = CreateVoxelModel3D(v);
                    // OriginalMaterial keeps the starting material of each mesh so that
                    // highlighting can be undone.
                    OriginalMaterial.Add(modelVoxel, modelVoxel.Material);
                    Model.Children.Add(modelVoxel);
                    ModelToVoxel.Add(modelVoxel, v);
                }

                RaisePropertyChanged("Model");
                Logger.Debug("Model updated");
            });
        }

        /// <summary>
        /// Builds a box of width 0.98/scale centred at the origin and moves it to the position
        /// divided by scale, plus half a voxel on X and Z and minus half on Y. Example: if
        /// VoxelSize casts to 1, a voxel at (2,3,4) is centred at (2.5, 2.5, 4.5), leaving a 0.02
        /// gap between neighbours. Selected voxels get HighlightedMaterial.
        /// </summary>
        private GeometryModel3D CreateVoxelModel3D(Voxel v)
        {
            var scale = (int)v.VoxelSize;
            var width = 0.98 / scale;
            var shift = 0.5 / scale;
            var modelVoxel = new GeometryModel3D();
            var meshBuilder = new MeshBuilder();
            meshBuilder.AddBox(new Point3D(0, 0, 0), width, width, width);
            modelVoxel.Geometry = meshBuilder.ToMesh();
            if (v.IsSelected)
            {
                modelVoxel.Material = HighlightedMaterial;
            }
            else
            {
                modelVoxel.Material = MaterialHelper.CreateMaterial(v.Colour);
            }

            var transform = new TranslateTransform3D(v.Position.X / scale + shift,
                v.Position.Y / scale - shift,
                v.Position.Z / scale + shift);
            modelVoxel.Transform = transform;
            return modelVoxel;
        }

        /// <summary>
        /// The new voxel goes one face normal away from the hit voxel; meshes not in ModelToVoxel,
        /// such as the preview mesh, return null.
        /// </summary>
        public Voxel Add(Model3D source, Vector3D normal)
        {
            if (!ModelToVoxel.ContainsKey(source))
            {
                return null;
            }

            var v = ModelToVoxel[source];
            return AddVoxel(v.Position + normal);
        }

        public Voxel AddVoxel(Point3D p)
        {
            // Voxels added by hand use the current VoxelResolution, like the voxels around them.
            var v = new Voxel(p, CurrentColor, VoxelResolution);
            return AddVoxel(v);
        }

        /// <summary>
        /// Each single add marks the view model dirty and rebuilds the whole model.
        /// </summary>
        public Voxel AddVoxel(Voxel v)
        {
            Voxels.Add(v);
            IsDirty = true;
            UpdateModel();
            return v;
        }

        public void AddVoxels(List<Voxelizer.Voxel> voxels, VoxelResolution voxelRes)
        {
            foreach (var v in voxels)
            {
                // Voxelizer axes are remapped as (x, y, z) to (x, -z, y), and colour values are
                // cast to byte.
                var vl = new Voxel(new Point3D(v.x, -v.z, v.y), Color.FromRgb((byte)v.r, (byte)v.g, (byte)v.b), voxelRes);
                var p = vl.Position;
                // Out-of-range voxels are kept but shown half transparent; the exporter later
                // drops them with the same validator.
                if (!PositionValidator.ValidatePosition(p, IsExtendedResolution()))
                    vl.Colour = Color.FromArgb(128, vl.Colour.R, vl.Colour.G, vl.Colour.B);
                Voxels.Add(vl);
            }
            // A bulk load counts as an unedited state, so IsDirty is cleared.
            IsDirty = false;
            UpdateModel();
        }

        public void AddVoxels(List<Voxel> voxels)
        {
            Voxels.AddRange(voxels);
            IsDirty = false;
            UpdateModel();
        }

        /// <summary>
        /// First restores the previous highlight from OriginalMaterial, then tints the new mesh
        /// with its own colour at alpha 128. Models that are not mapped voxel meshes are ignored.
        /// </summary>
        public void HighlightVoxel(Model3D model)
        {
            if (HighlightedVoxel != null)
            {
                if (HighlightedVoxel is GeometryModel3D gVoxel && ModelToVoxel.ContainsKey(gVoxel))
                {
                    var material = OriginalMaterial[gVoxel];
                    gVoxel.Material = material;
                }
                HighlightedVoxel = null;
            }

            if (model != null)
            {
                if (model is GeometryModel3D gVoxel && ModelToVoxel.ContainsKey(gVoxel))
                {
                    var v = ModelToVoxel[gVoxel];
                    var color = Color.FromArgb(128, v.Colour.R, v.Colour.G, v.Colour.B);
                    gVoxel.Material = MaterialHelper.CreateMaterial(color);
                    HighlightedVoxel = model;
                }
            }
        }

        /// <summary>
        /// Any old preview is removed first. A null or unmapped source only clears it, and the
        /// default zero normal would place the preview on the voxel itself.
        /// </summary>
        public void PreviewVoxel(Model3D source, Vector3D normal = new Vector3D())
        {
            if (PreviewModel != null)
                Model.Children.Remove(PreviewModel);
            PreviewModel = null;
            if (source == null)
                return;
            if (!ModelToVoxel.ContainsKey(source))
                return;
            var v = ModelToVoxel[source];
            PreviewVoxel(v.Position, normal);
        }

        /// <summary>
        /// Returns null when the mesh is not a mapped voxel.
        /// </summary>
        public Point3D? GetVoxelPosition(Model3D source)
        {
            if (ModelToVoxel.ContainsKey(source))
            {
                return ModelToVoxel[source].Position;
            }
            else
                return null;
        }

        /// <summary>
        /// The preview uses CurrentColor at alpha 128. It is added to Model.Children but not to
        /// ModelToVoxel, so it cannot be removed, selected or built on.
        /// </summary>
        public void PreviewVoxel(Point3D position, Vector3D normal)
        {
            if (PreviewModel != null)
                Model.Children.Remove(PreviewModel);
            PreviewModel = null;
            var res = VoxelResolution;
            var c = Color.FromArgb(128, CurrentColor.R, CurrentColor.G, CurrentColor.B);
            var v = new Voxel(position + normal, c, res);
            PreviewModel = CreateVoxelModel3D(v);
            Model.Children.Add(PreviewModel);
        }

        /// <summary>
        /// Returns null when the mesh is not a mapped voxel.
        /// </summary>
        public Voxel Remove(Model3D model)
        {
            if (!ModelToVoxel.ContainsKey(model))
            {
                return null;
            }

            var v = ModelToVoxel[model];
            return RemoveVoxel(v);
        }

        /// <summary>
        /// List.Remove removes only the first matching entry; the rebuild then drops its mesh.
        /// </summary>
        public Voxel RemoveVoxel(Voxel v)
        {
            Voxels.Remove(v);
            IsDirty = true;
            UpdateModel();
            return v;
        }

        /// <summary>
        /// Clear leaves IsDirty as it was.
        /// </summary>
        public void Clear()
        {
            Voxels.Clear();
            UpdateModel();
        }

        public Dictionary<Model3D, Voxel> GetModelVoxelMapping()
        {
            return ModelToVoxel;
        }

        public Color GetCurrentColor()
        {
            return CurrentColor;
        }

        /// <summary>
        /// Toggles selection and copies the voxel's colour with full alpha into CurrentColor, so
        /// later adds use it. The mesh is found by a linear search of the mapping. When found, its
        /// material is swapped in place and recorded in OriginalMaterial, so a later highlight
        /// restores the selection look. Otherwise the whole model is rebuilt.
        /// </summary>
        public Voxel SelectVoxel(Voxel v)
        {
            v.IsSelected = !v.IsSelected;
            var c = v.Colour;
            CurrentColor = Color.FromRgb(c.R, c.G, c.B);

            var model = GetModelVoxelMapping().FirstOrDefault(kv => kv.Value == v).Key;
            if (model is GeometryModel3D g)
            {
                if (v.IsSelected)
                {
                    g.Material = HighlightedMaterial;
                }
                else
                {
                    g.Material = MaterialHelper.CreateMaterial(v.Colour);
                }
                OriginalMaterial[g] = g.Material;
                RaisePropertyChanged("Model");
            }
            else
                UpdateModel();
            return v;
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using CoreMesh = Creative.MinecraftScan.VoxelizerWrapper.CoreMesh;

namespace Creative.MinecraftScan.Voxelizer
{
    /// <summary>
    /// One coloured cell of the voxel grid: integer cell coordinates in the mesh's own axes, and
    /// the colour from 0 to 255.
    /// </summary>
    public class Voxel
    {
        public int x;
        public int y;
        public int z;
        public int r;
        public int g;
        public int b;
    }

    /// <summary>
    /// Turns a scanned OBJ file into coloured voxels.
    /// </summary>
    public class Voxelizer
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The mesh's largest side spans gridSize cells; transform holds 16 values row by row,
        /// with the translation in cells at elements 12 to 14. A missing file, or one without
        /// triangles, gives an empty list. overwriteObject is not used here.
        /// </summary>
        public List<Voxel> Voxelize(string filename, bool textured, int gridSize, string overwriteObject, double[] transform)
        {
            if (!File.Exists(filename))
            {
                Logger.Error($"Mesh file not found: {filename}");
                return new List<Voxel>();
            }

            var mesh = CoreMesh.Load(filename);
            if (mesh.Triangles.Count == 0)
            {
                Logger.Error($"Mesh file holds no triangles: {filename}");
                return new List<Voxel>();
            }

            return new VoxelizerWrapper.Voxelizer().Voxelize(mesh, textured, gridSize, transform);
        }
    }
}

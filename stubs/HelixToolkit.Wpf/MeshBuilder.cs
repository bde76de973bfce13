// Stand-in for HelixToolkit.Wpf's MeshBuilder and MaterialHelper: boxes built into one mesh, and
// plain diffuse materials.
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class MeshBuilder
    {
        private readonly MeshGeometry3D mesh = new MeshGeometry3D();

        /// <summary>
        /// Adds an axis-aligned box, four vertices a face so that each face has its own normal;
        /// triangles wind counter-clockwise seen from outside.
        /// </summary>
        public void AddBox(Point3D center, double xLength, double yLength, double zLength)
        {
            var x = new Vector3D(xLength / 2, 0, 0);
            var y = new Vector3D(0, yLength / 2, 0);
            var z = new Vector3D(0, 0, zLength / 2);
            AddFace(center, x, y, z);
            AddFace(center, -x, -y, z);
            AddFace(center, y, -x, z);
            AddFace(center, -y, x, z);
            AddFace(center, z, x, y);
            AddFace(center, -z, -x, y);
        }

        /// <summary>
        /// The face whose outward half axis is normal, spanned by the half axes u and v.
        /// </summary>
        private void AddFace(Point3D center, Vector3D normal, Vector3D u, Vector3D v)
        {
            var c = center + normal;
            if (Vector3D.DotProduct(Vector3D.CrossProduct(u, v), normal) < 0) u = -u;
            int i = mesh.Positions.Count;
            mesh.Positions.Add(c - u - v);
            mesh.Positions.Add(c + u - v);
            mesh.Positions.Add(c + u + v);
            mesh.Positions.Add(c - u + v);
            var n = normal;
            n.Normalize();
            for (int k = 0; k < 4; k++) mesh.Normals.Add(n);
            foreach (var k in new[] { 0, 1, 2, 0, 2, 3 }) mesh.TriangleIndices.Add(i + k);
        }

        public MeshGeometry3D ToMesh()
        {
            return mesh;
        }
    }

    public static class MaterialHelper
    {
        public static Material CreateMaterial(Color color)
        {
            return new DiffuseMaterial(new SolidColorBrush(color));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Voxel = Creative.MinecraftScan.Voxelizer.Voxel;

namespace Creative.MinecraftScan.VoxelizerWrapper
{
    /// <summary>
    /// Marks every grid cell that a mesh's surface passes through, coloured with the average colour
    /// of the surface inside it. Cell (i, j, k) spans [i, i + 1) × [j, j + 1) × [k, k + 1).
    /// </summary>
    public class Voxelizer
    {
        private const double Epsilon = 1e-9;

        /// <summary>
        /// The mesh's bounding box is centred on the origin and scaled evenly so that its largest
        /// side spans gridSize cells; then the transform (16 values row by row, row vectors, the
        /// translation in cells at elements 12 to 14) is applied. Colours come from the texture
        /// where textured is true and the mesh has one, else from the vertex colours, else white.
        /// </summary>
        public List<Voxel> Voxelize(CoreMesh mesh, bool textured, int gridSize, double[] transform)
        {
            var points = Place(mesh.Positions, gridSize, transform);
            bool useTexture = textured && mesh.Texture != null;
            var cells = new Dictionary<(int, int, int), double[]>();

            foreach (var tri in mesh.Triangles)
            {
                // Each corner carries its position and its barycentric weights in the triangle.
                var corners = new List<double[]>();
                for (int c = 0; c < 3; c++)
                {
                    var p = points[tri[c]];
                    corners.Add(new[] { p[0], p[1], p[2], c == 0 ? 1 : 0, c == 1 ? 1 : 0, c == 2 ? 1 : 0 });
                }
                var min = new int[3];
                var max = new int[3];
                for (int a = 0; a < 3; a++)
                {
                    min[a] = (int)Math.Floor(corners.Min(p => p[a]));
                    max[a] = (int)Math.Floor(corners.Max(p => p[a]));
                }

                for (int i = min[0]; i <= max[0]; i++)
                    for (int j = min[1]; j <= max[1]; j++)
                        for (int k = min[2]; k <= max[2]; k++)
                        {
                            var cell = new[] { i, j, k };
                            var part = ClipToCell(corners, cell);
                            if (part.Count < 3 || OnUpperBorder(part, cell)) continue;
                            double area = AreaAndCentroid(part, out double[] centroid);
                            if (area < Epsilon) continue;
                            var colour = ColourAt(mesh, tri, centroid, useTexture);
                            if (!cells.TryGetValue((i, j, k), out var sum)) cells[(i, j, k)] = sum = new double[4];
                            for (int n = 0; n < 3; n++) sum[n] += colour[n] * area;
                            sum[3] += area;
                        }
            }

            return cells.Select(e => new Voxel
            {
                x = e.Key.Item1,
                y = e.Key.Item2,
                z = e.Key.Item3,
                r = ToByte(e.Value[0] / e.Value[3]),
                g = ToByte(e.Value[1] / e.Value[3]),
                b = ToByte(e.Value[2] / e.Value[3])
            }).ToList();
        }

        /// <summary>
        /// The positions in cells: centred, scaled to gridSize across the largest side, then
        /// multiplied as row vectors by the transform.
        /// </summary>
        private static List<double[]> Place(List<double[]> positions, int gridSize, double[] m)
        {
            var low = new double[3];
            var high = new double[3];
            for (int a = 0; a < 3; a++)
            {
                low[a] = positions.Min(p => p[a]);
                high[a] = positions.Max(p => p[a]);
            }
            double largest = Math.Max(high[0] - low[0], Math.Max(high[1] - low[1], high[2] - low[2]));
            double scale = largest > 0 ? gridSize / largest : 1;

            return positions.Select(p =>
            {
                var c = new double[3];
                for (int a = 0; a < 3; a++) c[a] = (p[a] - (low[a] + high[a]) / 2) * scale;
                return new[]
                {
                    c[0] * m[0] + c[1] * m[4] + c[2] * m[8] + m[12],
                    c[0] * m[1] + c[1] * m[5] + c[2] * m[9] + m[13],
                    c[0] * m[2] + c[1] * m[6] + c[2] * m[10] + m[14]
                };
            }).ToList();
        }

        /// <summary>
        /// The part of the polygon inside the closed cell box, clipped plane by plane.
        /// </summary>
        private static List<double[]> ClipToCell(List<double[]> polygon, int[] cell)
        {
            for (int a = 0; a < 3 && polygon.Count > 0; a++)
            {
                polygon = ClipToPlane(polygon, a, cell[a], 1);
                polygon = ClipToPlane(polygon, a, cell[a] + 1, -1);
            }
            return polygon;
        }

        /// <summary>
        /// Keeps the points where side × (p[axis] - value) ≥ 0, interpolating every component.
        /// </summary>
        private static List<double[]> ClipToPlane(List<double[]> polygon, int axis, double value, int side)
        {
            var result = new List<double[]>();
            for (int n = 0; n < polygon.Count; n++)
            {
                var p = polygon[n];
                var q = polygon[(n + 1) % polygon.Count];
                double dp = side * (p[axis] - value);
                double dq = side * (q[axis] - value);
                if (dp >= 0) result.Add(p);
                if ((dp < 0 && dq > 0) || (dp > 0 && dq < 0))
                {
                    double t = dp / (dp - dq);
                    var r = new double[p.Length];
                    for (int c = 0; c < p.Length; c++) r[c] = p[c] + t * (q[c] - p[c]);
                    r[axis] = value;
                    result.Add(r);
                }
            }
            return result;
        }

        /// <summary>
        /// A surface lying on the border between two cells belongs to the upper one only.
        /// </summary>
        private static bool OnUpperBorder(List<double[]> polygon, int[] cell)
        {
            for (int a = 0; a < 3; a++)
                if (polygon.All(p => p[a] >= cell[a] + 1 - Epsilon)) return true;
            return false;
        }

        /// <summary>
        /// The polygon's area, and its area-weighted centroid in every component.
        /// </summary>
        private static double AreaAndCentroid(List<double[]> polygon, out double[] centroid)
        {
            var p0 = polygon[0];
            centroid = new double[p0.Length];
            double total = 0;
            for (int n = 1; n + 1 < polygon.Count; n++)
            {
                var p1 = polygon[n];
                var p2 = polygon[n + 1];
                double ux = p1[0] - p0[0], uy = p1[1] - p0[1], uz = p1[2] - p0[2];
                double vx = p2[0] - p0[0], vy = p2[1] - p0[1], vz = p2[2] - p0[2];
                double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
                double area = Math.Sqrt(cx * cx + cy * cy + cz * cz) / 2;
                for (int c = 0; c < centroid.Length; c++) centroid[c] += area * (p0[c] + p1[c] + p2[c]) / 3;
                total += area;
            }
            if (total > 0)
                for (int c = 0; c < centroid.Length; c++) centroid[c] /= total;
            return total;
        }

        /// <summary>
        /// The colour, 0 to 1, at the point whose barycentric weights are centroid[3..5].
        /// </summary>
        private static double[] ColourAt(CoreMesh mesh, int[] tri, double[] centroid, bool useTexture)
        {
            if (useTexture && tri[3] >= 0 && tri[4] >= 0 && tri[5] >= 0)
            {
                double u = 0, v = 0;
                for (int c = 0; c < 3; c++)
                {
                    u += centroid[3 + c] * mesh.TexCoords[tri[3 + c]][0];
                    v += centroid[3 + c] * mesh.TexCoords[tri[3 + c]][1];
                }
                var texture = mesh.Texture;
                int x = Math.Min(texture.Width - 1, Math.Max(0, (int)(u * texture.Width)));
                int y = Math.Min(texture.Height - 1, Math.Max(0, (int)((1 - v) * texture.Height)));
                var pixel = texture.GetPixel(x, y);
                return new[] { pixel.R / 255.0, pixel.G / 255.0, pixel.B / 255.0 };
            }
            if (mesh.HasVertexColors)
            {
                var colour = new double[3];
                for (int c = 0; c < 3; c++)
                    for (int n = 0; n < 3; n++) colour[n] += centroid[3 + c] * mesh.Colors[tri[c]][n];
                return colour;
            }
            return new[] { 1.0, 1.0, 1.0 };
        }

        private static int ToByte(double value)
        {
            return (int)Math.Round(Math.Min(1, Math.Max(0, value)) * 255);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace Creative.MinecraftScan.VoxelizerWrapper
{
    /// <summary>
    /// A triangle mesh read from a Wavefront OBJ file: positions, per-vertex colours where the
    /// file has them, texture coordinates and the material file's map_Kd texture where it has one.
    /// </summary>
    public class CoreMesh
    {
        public List<double[]> Positions { get; } = new List<double[]>();

        /// <summary>
        /// Red, green and blue from 0 to 1, one entry a position, or empty.
        /// </summary>
        public List<double[]> Colors { get; } = new List<double[]>();

        public List<double[]> TexCoords { get; } = new List<double[]>();

        /// <summary>
        /// Each triangle: three position indices, then three texture coordinate indices (-1 where
        /// the face gives none).
        /// </summary>
        public List<int[]> Triangles { get; } = new List<int[]>();

        public Bitmap Texture { get; private set; }

        public bool HasVertexColors => Colors.Count == Positions.Count;

        /// <summary>
        /// Polygons are split into triangles as a fan from their first corner.
        /// </summary>
        public static CoreMesh Load(string filename)
        {
            var mesh = new CoreMesh();
            var dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            bool allColored = true;
            foreach (var line in File.ReadLines(filename))
            {
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                switch (p[0])
                {
                    case "v":
                        mesh.Positions.Add(new[] { Number(p[1]), Number(p[2]), Number(p[3]) });
                        if (p.Length >= 7) mesh.Colors.Add(new[] { Number(p[4]), Number(p[5]), Number(p[6]) });
                        else allColored = false;
                        break;
                    case "vt":
                        mesh.TexCoords.Add(new[] { Number(p[1]), p.Length > 2 ? Number(p[2]) : 0 });
                        break;
                    case "mtllib":
                        if (mesh.Texture == null) mesh.Texture = ReadTexture(Path.Combine(dir, Rest(line)));
                        break;
                    case "f":
                        var v = new int[p.Length - 1];
                        var t = new int[p.Length - 1];
                        for (int k = 1; k < p.Length; k++)
                        {
                            var refs = p[k].Split('/');
                            v[k - 1] = Index(refs[0], mesh.Positions.Count);
                            t[k - 1] = refs.Length > 1 && refs[1].Length > 0 ? Index(refs[1], mesh.TexCoords.Count) : -1;
                        }
                        for (int k = 2; k < v.Length; k++)
                            mesh.Triangles.Add(new[] { v[0], v[k - 1], v[k], t[0], t[k - 1], t[k] });
                        break;
                }
            }
            if (!allColored) mesh.Colors.Clear();
            return mesh;
        }

        private static string Rest(string line)
        {
            line = line.Trim();
            int space = line.IndexOfAny(new[] { ' ', '\t' });
            return line.Substring(space + 1).Trim();
        }

        private static double Number(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// OBJ indices count from 1, negative ones back from the last element read.
        /// </summary>
        private static int Index(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            return i < 0 ? count + i : i - 1;
        }

        /// <summary>
        /// The first map_Kd of the material file, copied so that the file is not kept open.
        /// </summary>
        private static Bitmap ReadTexture(string mtlFile)
        {
            if (!File.Exists(mtlFile)) return null;
            foreach (var line in File.ReadLines(mtlFile))
            {
                var trimmed = line.Trim();
                if (!trimmed.StartsWith("map_Kd")) continue;
                var texFile = Path.Combine(Path.GetDirectoryName(mtlFile), Rest(trimmed));
                if (!File.Exists(texFile)) return null;
                using (var image = Image.FromFile(texFile))
                {
                    return new Bitmap(image);
                }
            }
            return null;
        }
    }
}

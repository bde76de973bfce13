// Stand-in for HelixToolkit.Wpf's ModelImporter: reads a Wavefront OBJ file (v, vt, f, mtllib,
// usemtl; map_Kd and Kd from the material file) into a Model3DGroup, one GeometryModel3D a
// material.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace HelixToolkit.Wpf
{
    public class ModelImporter
    {
        /// <summary>
        /// The model is built on the given dispatcher, so that it belongs to that thread.
        /// </summary>
        public Model3DGroup Load(string path, Dispatcher dispatcher)
        {
            // Reads the file as OBJ whatever its extension; HelixToolkit's ModelImporter chooses a
            // reader by extension and rejects unsupported formats.
            return dispatcher.Invoke(() => Read(path));
        }

        private static double Number(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static int Index(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            return i < 0 ? count + i : i - 1;
        }

        private static Model3DGroup Read(string path)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            var positions = new List<Point3D>();
            var texCoords = new List<Point>();
            var materials = new Dictionary<string, Material>();
            var meshes = new Dictionary<string, MeshGeometry3D>();
            string current = string.Empty;
            foreach (var line in File.ReadLines(path))
            {
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                // Only v, vt, mtllib, usemtl and f are read; vertex normals, groups and smoothing
                // groups, which HelixToolkit's ObjReader handles, are ignored here.
                switch (p[0])
                {
                    case "v":
                        positions.Add(new Point3D(Number(p[1]), Number(p[2]), Number(p[3])));
                        break;
                    case "vt":
                        texCoords.Add(new Point(Number(p[1]), 1 - Number(p[2])));
                        break;
                    case "mtllib":
                        ReadMaterials(Path.Combine(dir, line.Trim().Substring(6).Trim()), materials);
                        break;
                    case "usemtl":
                        current = p.Length > 1 ? p[1] : string.Empty;
                        break;
                    case "f":
                        if (!meshes.TryGetValue(current, out var mesh)) meshes[current] = mesh = new MeshGeometry3D();
                        int first = mesh.Positions.Count;
                        for (int k = 1; k < p.Length; k++)
                        {
                            var refs = p[k].Split('/');
                            mesh.Positions.Add(positions[Index(refs[0], positions.Count)]);
                            if (refs.Length > 1 && refs[1].Length > 0)
                                mesh.TextureCoordinates.Add(texCoords[Index(refs[1], texCoords.Count)]);
                        }
                        for (int k = first + 2; k < mesh.Positions.Count; k++)
                        {
                            mesh.TriangleIndices.Add(first);
                            mesh.TriangleIndices.Add(k - 1);
                            mesh.TriangleIndices.Add(k);
                        }
                        break;
                }
            }

            var group = new Model3DGroup();
            foreach (var entry in meshes)
            {
                if (!materials.TryGetValue(entry.Key, out var material))
                    material = MaterialHelper.CreateMaterial(Colors.LightGray);
                group.Children.Add(new GeometryModel3D(entry.Value, material) { BackMaterial = material });
            }
            if (group.Children.Count == 0)
                group.Children.Add(new GeometryModel3D(new MeshGeometry3D(), MaterialHelper.CreateMaterial(Colors.LightGray)));
            return group;
        }

        /// <summary>
        /// Only newmtl, Kd and map_Kd are read, so ambient, specular and opacity settings that
        /// HelixToolkit's reader applies have no effect; a later Kd or map_Kd replaces the earlier
        /// material of that name.
        /// </summary>
        private static void ReadMaterials(string path, Dictionary<string, Material> materials)
        {
            if (!File.Exists(path)) return;
            var dir = Path.GetDirectoryName(path);
            string name = null;
            foreach (var line in File.ReadLines(path))
            {
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length < 2) continue;
                if (p[0] == "newmtl")
                {
                    name = p[1];
                    materials[name] = MaterialHelper.CreateMaterial(Colors.LightGray);
                }
                else if (name != null && p[0] == "Kd" && p.Length > 3)
                {
                    var c = Color.FromRgb((byte)(255 * Number(p[1])), (byte)(255 * Number(p[2])), (byte)(255 * Number(p[3])));
                    materials[name] = MaterialHelper.CreateMaterial(c);
                }
                else if (name != null && p[0] == "map_Kd")
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(Path.Combine(dir, line.Trim().Substring(6).Trim()));
                    image.EndInit();
                    materials[name] = new DiffuseMaterial(new ImageBrush(image) { ViewportUnits = BrushMappingMode.Absolute });
                }
            }
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BlockCreator.Tests
{
    /// <summary>
    /// Writes test meshes as OBJ files into a temporary folder of their own.
    /// </summary>
    public static class ObjFiles
    {
        public static readonly double[] Identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "bc-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The surface of the box from -size to size, as six quads, each vertex with the colour
        /// rgb and the texture coordinates of its quad corner; mtllib names a material file
        /// when given.
        /// </summary>
        public static string Box(string dir, double sx, double sy, double sz, double[] rgb, string mtllib = null)
        {
            var obj = new StringBuilder();
            if (mtllib != null) obj.AppendLine("mtllib " + mtllib);
            obj.AppendLine("vt 0 0").AppendLine("vt 1 0").AppendLine("vt 1 1").AppendLine("vt 0 1");
            for (int i = 0; i < 8; i++)
            {
                obj.AppendLine(string.Format(CultureInfo.InvariantCulture, "v {0} {1} {2} {3} {4} {5}",
                    (i & 1) == 0 ? -sx : sx, (i & 2) == 0 ? -sy : sy, (i & 4) == 0 ? -sz : sz, rgb[0], rgb[1], rgb[2]));
            }
            if (mtllib != null) obj.AppendLine("usemtl skin");
            foreach (var face in new[] { "1 3 4 2", "5 6 8 7", "1 2 6 5", "3 7 8 4", "1 5 7 3", "2 4 8 6" })
            {
                var corners = face.Split(' ');
                obj.Append("f");
                for (int k = 0; k < 4; k++) obj.Append(" " + corners[k] + "/" + (k + 1));
                obj.AppendLine();
            }
            var file = Path.Combine(dir, "box.obj");
            File.WriteAllText(file, obj.ToString());
            return file;
        }
    }
}

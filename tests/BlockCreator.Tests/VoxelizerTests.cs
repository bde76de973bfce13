/*
 * Checks the voxelizer on small meshes written by ObjFiles, each test in its own temporary folder:
 * a texture's colour replaces the vertex colour only when texturing is requested, the 4x4
 * transform's translation shifts whole cells, and a missing file or a mesh with no faces gives no
 * voxels.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;
using Voxelizer = Creative.MinecraftScan.Voxelizer.Voxelizer;

namespace BlockCreator.Tests
{
    /// <summary>
    /// The rules the voxelizer rests on: where colours come from, the transform, and files it
    /// can't use.
    /// </summary>
    public class VoxelizerTests
    {
        [Fact]
        public void TextureColoursAreUsedOnlyWhenTextured()
        {
            var dir = ObjFiles.NewFolder();
            using (var texture = new Bitmap(4, 4))
            {
                // One opaque colour fills the whole bitmap, so every texture lookup returns 200,
                // 10, 30 whatever its coordinates.
                using (var g = Graphics.FromImage(texture)) g.Clear(Color.FromArgb(255, 200, 10, 30));
                texture.Save(Path.Combine(dir, "skin.png"), ImageFormat.Png);
            }
            // The material file sits beside box.obj, and its map_Kd names the image relative to
            // that folder.
            File.WriteAllText(Path.Combine(dir, "box.mtl"), "newmtl skin\nmap_Kd skin.png\n");
            var file = ObjFiles.Box(dir, 1, 1, 1, new[] { 0.0, 1.0, 0.0 }, "box.mtl");

            var textured = new Voxelizer().Voxelize(file, true, 15, "red_carpet", ObjFiles.Identity);
            var plain = new Voxelizer().Voxelize(file, false, 15, "red_carpet", ObjFiles.Identity);

            Assert.NotEmpty(textured);
            Assert.All(textured, v => Assert.Equal((200, 10, 30), (v.r, v.g, v.b)));
            // The flag changes only the colour, not which cells are filled.
            Assert.Equal(textured.Count, plain.Count);
            Assert.All(plain, v => Assert.Equal((0, 255, 0), (v.r, v.g, v.b)));
        }

        [Fact]
        public void TranslationMovesEveryCellByThatManyCells()
        {
            var file = ObjFiles.Box(ObjFiles.NewFolder(), 1, 0.7, 0.4, new[] { 1.0, 1.0, 1.0 });
            var moved = (double[])ObjFiles.Identity.Clone();
            // Elements 12 to 14 act as the x, y and z translation, as the shift expected below
            // shows.
            moved[12] = 3;
            moved[13] = -2;
            moved[14] = 5;

            var before = new Voxelizer().Voxelize(file, false, 15, "red_carpet", ObjFiles.Identity).Select(v => (v.x + 3, v.y - 2, v.z + 5));
            var after = new Voxelizer().Voxelize(file, false, 15, "red_carpet", moved).Select(v => (v.x, v.y, v.z));

            // Both sides are sorted, so only the set of cells is compared, not the order they come
            // in.
            Assert.Equal(before.OrderBy(c => c), after.OrderBy(c => c));
        }

        [Fact]
        public void MissingFileOrMeshWithoutTrianglesGivesNoVoxels()
        {
            var dir = ObjFiles.NewFolder();
            var empty = Path.Combine(dir, "points.obj");
            // Vertices with no f lines, so there are no triangles to voxelize.
            File.WriteAllText(empty, "v 0 0 0\nv 1 0 0\nv 0 1 0\n");

            Assert.Empty(new Voxelizer().Voxelize(Path.Combine(dir, "missing.obj"), true, 15, "red_carpet", ObjFiles.Identity));
            Assert.Empty(new Voxelizer().Voxelize(empty, true, 15, "red_carpet", ObjFiles.Identity));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Creative.MinecraftScan;
using Intel.RealSense;
using Intel.RealSense.Scan;
using Xunit;

namespace BlockCreator.Tests
{
    /// <summary>
    /// The scan job: the camera's mesh is saved as OBJ and turned into voxels. These tests set the
    /// RealSense stand-in's REALSENSE_SCENE, so they stay in one class and do not run in parallel.
    /// </summary>
    public class ScanTests
    {
        private static bool Save(string filename, List<string> messages)
        {
            var scan = Scan3D.Activate(SenseManager.CreateInstance());
            return ObjSave.SaveMesh(scan, filename, (status, showInDialog) => messages.Add(status));
        }

        [Fact]
        public void ScannedMeshIsSavedAndVoxelizedInItsVertexColours()
        {
            var dir = ObjFiles.NewFolder();
            Environment.SetEnvironmentVariable("REALSENSE_SCENE", ObjFiles.Box(dir, 2, 1, 0.5, new[] { 0.2, 0.4, 0.6 }));
            var saved = Path.Combine(dir, "scan.obj");
            var messages = new List<string>();

            Assert.True(Save(saved, messages));
            Assert.Equal(saved + " saved.", messages.Last());
            Assert.Equal(File.ReadAllText(Environment.GetEnvironmentVariable("REALSENSE_SCENE")), File.ReadAllText(saved));

            foreach (var gridSize in new[] { 15, 30 })
            {
                var voxels = new Creative.MinecraftScan.Voxelizer.Voxelizer().Voxelize(saved, true, gridSize, "red_carpet", ObjFiles.Identity);

                Assert.NotEmpty(voxels);
                Assert.All(voxels, v => Assert.Equal((51, 102, 153), (v.r, v.g, v.b)));
                // The largest side, along x, runs from the lowest cell to the highest over gridSize
                // cells: -8 to 7 for 15. For 30 its ends at -15 and 15 lie on cell borders, and the
                // face at 15 takes one more cell, 31 in all.
                var xs = voxels.Select(v => v.x).Distinct().ToList();
                Assert.Equal(gridSize, xs.Max() - xs.Min());
                Assert.Equal(gridSize + 1, xs.Count);
                // Scaled evenly: the y side, half as long, spans half as many cells.
                Assert.Equal(gridSize / 2, voxels.Max(v => v.y) - voxels.Min(v => v.y));
            }
        }

        [Fact]
        public void SaveMeshReportsCancelAndMissingData()
        {
            var dir = ObjFiles.NewFolder();
            Environment.SetEnvironmentVariable("REALSENSE_SCENE", ObjFiles.Box(dir, 1, 1, 1, new[] { 1.0, 1.0, 1.0 }));
            var messages = new List<string>();
            Assert.False(Save("c", messages));
            Assert.Equal("Canceled", messages.Last());
            Assert.False(File.Exists("c"));

            Environment.SetEnvironmentVariable("REALSENSE_SCENE", null);
            var saved = Path.Combine(dir, "scan.obj");
            Assert.False(Save(saved, messages));
            Assert.Equal("Status: No data captured", messages.Last());
            Assert.False(File.Exists(saved));
        }
    }
}

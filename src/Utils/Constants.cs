/*
 * Shared constant values: file and folder names for the Minecraft resource pack layout, voxel
 * counts and scale, view offsets for placing exported voxels, and addresses of outside pages and
 * settings.
 */
namespace Creative.MinecraftScan.Utils {
    public class Constants
    {
        public const string TextureFileName = "tex_colored.png";
        public const string BlocksResourceFilename = "blocks.txt";
        public const string MCPackIconFilename = "pack.png";
        public const string MCMetadataFilename = "pack.mcmeta";
        /// <summary>
        /// These folders are relative to the pack root; MinecraftExporter combines them with its
        /// temporary folder and creates them before writing files into them.
        /// </summary>
        public const string MCAssetBlockstatesFolder = "assets\\minecraft\\blockstates";
        public const string MCAssetModelsBlockFolder = "assets\\minecraft\\models\\block";
        public const string MCAssetModelsItemFolder = "assets\\minecraft\\models\\item";
        public const string MCAssetTexturesFolder = "assets\\minecraft\\textures\\blocks";
        public const string MCResPackDescription = "This resource pack was created with Voxelworks Minecraft Scan.";
        public const int BasicScale = 30;
        public const int StandardVoxelCount = 15;
        public const int ExtendedVoxelCount = 30;
        public const string DefaultOverwriteBlock = "red_carpet";
        /// <summary>
        /// GenerateModelFile divides each offset by the voxel scale and multiplies it back, so the
        /// offset is added unchanged in model units: x gets -8, y gets +8 and z gets -8.
        /// </summary>
        public const int ViewXOffset = -8;
        public const int ViewYOffset = 8;
        public const int ViewZOffset = -8;
        public const string IntelDepthCameraManagerDownloadSite = @"https://downloadcenter.intel.com/download/25044/Intel-RealSense-Depth-Camera-Manager";
        public const string PrivacyPolicyWebsite = @"https://www.voxelworks.example/home/privacy";
        public const string WindowsSettingsPage = "ms-settings:windowsupdate";
        public const string ProjectFileEnding = ".bcproj";
        public const double ZoomAmount = -0.1;

        public const string DebugCommandParam = "--debug";
    }
}

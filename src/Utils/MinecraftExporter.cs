/*
 * Writes a voxel list out as a Minecraft resource pack zip. Export asks for a target path and
 * builds the pack folders in a fresh temporary folder. It then writes the blockstate, item model,
 * pack metadata, icon and texture, and finally the block model JSON with one cube element per
 * voxel. It zips the folder to the chosen path, asking for a new path after each failure, and
 * deletes the temporary folder at the end. Progress goes out through OnExportStatusChanged.
 */
using Creative.MinecraftScan.Dialog;
using Creative.MinecraftScan.Model;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using static System.FormattableString;

namespace Creative.MinecraftScan.Utils
{
   public class MinecraftExporter
   {
      /// <summary>
      /// Braces are doubled because this and the next two templates are passed to string.Format;
      /// {0} is the model name or the pack description.
      /// </summary>
      public const string MCBlockStateTemplate = "{{" +
                                                  "    \"variants\": {{" +
                                                  "        \"normal\": {{ \"model\": \"{0}\" }}" +
                                                  "}}" +
                                                  "}}";

      public const string MCItemTemplate =
"{{" +
"    \"parent\": \"block/{0}\"" +
"}}";

      public const string MCMetadataTemplate =
"{{" +
"   \"pack\": {{" +
"      \"pack_format\": 3," +
"      \"description\": \"{0}\"" +
"   }}" +
"}}";

      /// <summary>
      /// Raised with (true, 0) when writing starts, (true, i/size) before each voxel and (false,
      /// 100) when Export finishes.
      /// </summary>
      public event ExportStatusChangedEvent OnExportStatusChanged;

      /// <summary>
      /// The RGB offset in getIndexForColor runs from 0 to 16,777,215, which is 4096 × 4096, so
      /// each color maps to its own cell of a 4096-wide grid.
      /// </summary>
      private const int texturesize = 4096;
      private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      public static string GetMinecraftLocation()
      {
         // %AppData% expands to the current user's roaming application data folder.
         string path = @"%AppData%\.minecraft\resourcepacks";
         path = Environment.ExpandEnvironmentVariables(path);
         return path;
      }

      /// <summary>
      /// Maps a color to one texel position in Minecraft's 0–16 UV units. Example: r=1, g=0, b=0
      /// gives offset 65536, column 65536 % 4096 = 0 and row 65536 / 4096 = 16 by integer division.
      /// Dividing by 4096 and multiplying by 16 then gives u=0 and v=0.0625. For b=255 alone the
      /// result is u≈0.996 and v=0.
      /// </summary>
      private UVMapping getIndexForColor(int r, int g, int b)
      {
         UVMapping uvMapping = new UVMapping();

         int offset = 65536 * r + 256 * g + b;

         uvMapping.u = offset % texturesize;
         uvMapping.v = offset / texturesize;
         uvMapping.u /= texturesize;
         uvMapping.v /= texturesize;

         uvMapping.u *= 16;
         uvMapping.v *= 16;
         return uvMapping;
      }

      /// <summary>
      /// Returns the chosen path, or null when the user cancels; OverwritePrompt makes the user
      /// confirm an existing file first.
      /// </summary>
      private string ShowSaveDialog()
      {
         var saveFileDialog = new SaveFileDialog();
         saveFileDialog.InitialDirectory = GetMinecraftLocation();
         saveFileDialog.FileName = "3DScan";
         saveFileDialog.Filter = "Minecraft Resourcepack|*.zip";
         saveFileDialog.CheckPathExists = true;
         saveFileDialog.OverwritePrompt = true;

         if (saveFileDialog.ShowDialog() == true)
            return saveFileDialog.FileName;
         return null;
      }

      /// <summary>
      /// Returns true only when the zip was written; a cancelled first dialog returns false before
      /// any files are made.
      /// </summary>
      public bool Export(string modelname, List<Voxel> voxels, VoxelResolution voxelResolution = VoxelResolution.Standard)
      {
         string path = ShowSaveDialog();
         if (string.IsNullOrEmpty(path))
            return false;
         // A random name under the temp path gives each export its own working folder.
         var tmpFolderName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
         try
         {
            SetupResourcePackFolderStructure(tmpFolderName);
            SetupResourcePackFiles(modelname, tmpFolderName);
            OnExportStatusChanged?.Invoke(true, 0);
            GenerateModelFile(Path.Combine(tmpFolderName, Constants.MCAssetModelsBlockFolder, modelname + ".json"), voxels, voxelResolution);
         }
         catch (Exception exception)
         {
            Logger.Error($"Error when creating pack folder structure file: {exception}");
            DialogService.OpenDialog(
                new SimpleMessageDialogViewModel($"Error while exporting. \n{exception.Message}", System.Windows.MessageBoxButton.OK, "Export Error"), true);
            // On a setup or model-writing error the partly built folder is removed before
            // returning false.
            Directory.Delete(tmpFolderName, true);
            return false;
         }

         
         // Retries until the zip is written. Cancel in the error dialog, or cancelling the new
         // save dialog, leaves done false and ends the loop.
         bool done = false;
         do
         {
            try
            {
               if (File.Exists(path))
               {
                  // ZipFile.CreateFromDirectory throws when the target file exists, so any
                  // existing file is deleted first; the user already confirmed the overwrite.
                  File.Delete(path);
               }
               ZipFile.CreateFromDirectory(tmpFolderName, path);
               done = true;
            }
            catch (Exception exception)
            {
               Logger.Error($"Error when creating export zip file: {exception}");
               var dialogResult = DialogService.OpenDialog(
                   new SimpleMessageDialogViewModel($"Export failed, please choose another file name or close Minecraft and try again.\n{exception.Message}",
                       System.Windows.MessageBoxButton.OKCancel, "Export Failed"), true);
               if (dialogResult == DialogResult.Cancel)
               {
                  break;
               }
               path = ShowSaveDialog();
               if (path == null)
               {
                  break;
               }
            }
         }
         while (!done);

         Logger.Debug($"Done, exported: {done}");
         OnExportStatusChanged?.Invoke(false, 100);
         // The temporary folder is deleted whether or not the zip was written.
         Directory.Delete(tmpFolderName, true);
         return done;
      }

      /// <summary>
      /// Despite its name, modelname here is the full path of the model JSON file, not the model
      /// name.
      /// </summary>
      private void GenerateModelFile(string modelname, List<Voxel> voxels, VoxelResolution voxelResolution)
      {
         Logger.Debug($"Start writing model file: {modelname}");
         using (StreamWriter file = new StreamWriter(modelname))
         {
            file.WriteLine("{" +
                    "    \"parent\": \"block/block\"," +
                    "    \"elements\": [ \n");
            int i = 0;
            // Each voxel is scale units wide, where scale is the reciprocal of the resolution's
            // integer value.
            var scale = 1.0 / (int)voxelResolution;
            var extended = voxelResolution == VoxelResolution.Extended;
            // Voxels outside the PositionValidator box are dropped; FindAll returns a new list, so
            // the caller's list is unchanged.
            voxels = voxels.FindAll(e => PositionValidator.ValidatePosition(e.Position, extended));
            // With no voxels left the loop never runs, so the progress division never happens and
            // the elements array stays empty.
            var size = voxels.Count;
            foreach (var v in voxels)
            {
               OnExportStatusChanged?.Invoke(true, (double)i / size);
               // These expand to x = -X·s - 8 + 16 - s, y = Z·s + 8 and z = Y·s - 8 + 16 - s. X is
               // mirrored, and scan Y and Z swap so that scan Z becomes height. Example: a voxel
               // at X=0 spans x from 8-s to 8.
               var x = (-1 * (int)v.Position.X + Constants.ViewXOffset / scale) * scale + 16 - scale;
               var y = ((int)v.Position.Z + Constants.ViewYOffset / scale) * scale;
               var z = ((int)v.Position.Y + Constants.ViewZOffset / scale) * scale + 16 - scale;

               file.Write(" {" +
                      "   \"from\": [");
               file.Write(Invariant($"{x}, {y}, {z}"));
               file.Write("], \"to\": [");
               file.Write(Invariant($"{x + 1 * scale}, {y + 1 * scale}, {z + 1 * scale}"));
               // Each face gets a zero-size UV rectangle at this color's texel, so the whole cube
               // shows that single color from tex_colored.
               var coords = getIndexForColor(v.Colour.R, v.Colour.G, v.Colour.B);
               file.Write($" ]," +
                          "\t\n" +
                          "\t\t\t\t\"faces\": {\n" +
                              Invariant($"\t\t\t\t\t\"down\":  {{ \"uv\": [ {coords.u}, {coords.v},{coords.u}, {coords.v} ], \"texture\": \"#tex\" }},") +
                              Invariant($"\t\t\t\t\t\"up\":    {{ \"uv\": [ {coords.u}, {coords.v},{coords.u}, {coords.v} ], \"texture\": \"#tex\" }},") +
                              Invariant($"\t\t\t\t\t\"north\": {{ \"uv\": [ {coords.u}, {coords.v},{coords.u}, {coords.v} ], \"texture\": \"#tex\" }},") +
                              Invariant($"\t\t\t\t\t\"south\": {{ \"uv\": [ {coords.u}, {coords.v},{coords.u}, {coords.v} ], \"texture\": \"#tex\" }},") +
                              Invariant($"\t\t\t\t\t\"west\":  {{ \"uv\": [ {coords.u}, {coords.v},{coords.u}, {coords.v} ], \"texture\": \"#tex\" }},") +
                              Invariant($"\t\t\t\t\t\"east\":  {{ \"uv\": [ {coords.u}, {coords.v},{coords.u}, {coords.v} ], \"texture\": \"#tex\" }}\n") +
                      "\t\t\t" +
                  "}\t\t" +
              "}");
               // A comma follows every element except the last, keeping the JSON array valid; i is
               // incremented here.
               if (i++ != voxels.Count - 1)
                  file.WriteLine(",");
               else
                  file.WriteLine();
            }
            // Both texture variables point to the tex_colored image that SetupResourcePackFiles
            // copies into the textures folder.
            file.WriteLine(
                "    ]," +
                "\t\"textures\": {" +
                "        \"particle\": \"blocks/tex_colored\"," +
                "        \"tex\": \"blocks/tex_colored\"" +
                "    }" +
                "}");
         }
         Logger.Info($"Generated model file: {modelname}");
      }

      /// <summary>
      /// The target folders must already exist, since File.WriteAllText does not create
      /// directories; Export calls SetupResourcePackFolderStructure first.
      /// </summary>
      private void SetupResourcePackFiles(string modelname, string tmpFolderName)
      {
         Logger.Debug($"Setup resource pack files in {tmpFolderName}");
         File.WriteAllText(Path.Combine(tmpFolderName, Constants.MCAssetBlockstatesFolder, $"{modelname}.json"), string.Format(MCBlockStateTemplate, modelname));
         File.WriteAllText(Path.Combine(tmpFolderName, Constants.MCAssetModelsItemFolder, $"{modelname}.json"), string.Format(MCItemTemplate, modelname));
         File.WriteAllText(Path.Combine(tmpFolderName, Constants.MCMetadataFilename), string.Format(MCMetadataTemplate, Constants.MCResPackDescription));

         // The icon and color texture come from resources embedded in the entry assembly, matched
         // by file name.
         BundledResources.SaveResource(Constants.MCPackIconFilename, Path.Combine(tmpFolderName, Constants.MCPackIconFilename));
         BundledResources.SaveResource(Constants.TextureFileName, Path.Combine(tmpFolderName, Constants.MCAssetTexturesFolder, Constants.TextureFileName));
         Logger.Debug("Done");
      }

      private void SetupResourcePackFolderStructure(string tmpFolderName)
      {
         // CreateDirectory also creates any missing parent folders and does nothing for folders
         // that already exist.
         Directory.CreateDirectory(tmpFolderName);
         Directory.CreateDirectory(Path.Combine(tmpFolderName, Constants.MCAssetBlockstatesFolder));
         Directory.CreateDirectory(Path.Combine(tmpFolderName, Constants.MCAssetModelsBlockFolder));
         Directory.CreateDirectory(Path.Combine(tmpFolderName, Constants.MCAssetModelsItemFolder));
         Directory.CreateDirectory(Path.Combine(tmpFolderName, Constants.MCAssetTexturesFolder));
      }

      /// <summary>
      /// One texel position in Minecraft UV units, 0 to 16 on each axis.
      /// </summary>
      private class UVMapping
      {
         public double u;
         public double v;
      }
   }
}

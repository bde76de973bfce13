/*
 * Reads or extracts resources embedded in the entry assembly, finding each one by a part of its
 * manifest name. ReadResourceLines returns the text lines of the matching resource. SaveResource
 * copies its bytes to a file through CopyStream. Both resolve the full manifest name with
 * GetFullResourceName before opening the stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Creative.MinecraftScan.Utils
{
   public class BundledResources
   {
      public static List<string> ReadResourceLines(string resourceName)
      {
         var lines = new List<string>();
         string fullResourceName = GetFullResourceName(resourceName);
         if (!string.IsNullOrEmpty(resourceName))
         {
            using (var stream = new StreamReader(Assembly.GetEntryAssembly().GetManifestResourceStream(fullResourceName)))
            {
               string line;
               // ReadLine returns null at end of stream, which ends the loop; the line breaks
               // themselves are not kept.
               while ((line = stream.ReadLine()) != null)
               {
                  lines.Add(line);
               }
            }
         }
         return lines;
      }

      public static void SaveResource(string resourceName, string outputPath)
      {
         string fullResourceName = GetFullResourceName(resourceName);
         if (!string.IsNullOrEmpty(resourceName))
         {
            using (Stream input = Assembly.GetEntryAssembly().GetManifestResourceStream(fullResourceName))
            {
               using (Stream output = File.Create(outputPath))
               {
                  CopyStream(input, output);
               }
            }
         }
      }

      private static string GetFullResourceName(string resourceName)
      {
         // Returns the first manifest name that contains the given text, or null when none does.
         var name = Assembly.GetEntryAssembly().GetManifestResourceNames().FirstOrDefault(e => e.Contains(resourceName));
         return name;
      }

      public static void CopyStream(Stream input, Stream output)
      {
         // The last Read can fill only part of the 8 KB buffer, so only len bytes are written; a
         // Read result of 0 marks the end of input.
         var buffer = new byte[8 * 1024];
         int len;
         while ((len = input.Read(buffer, 0, buffer.Length)) > 0)
         {
            output.Write(buffer, 0, len);
         }
      }
   }
}

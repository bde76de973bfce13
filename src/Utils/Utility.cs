/*
 * Looks up a brush by resource key in the application resources; the result is null when no
 * resource has that key.
 */
using System.Windows;
using System.Windows.Media;

namespace Creative.MinecraftScan.Utils
{
   public class Utility
   {
      public static SolidColorBrush GetColor(string resourceId)
      {
         var brush = (SolidColorBrush)Application.Current.TryFindResource(resourceId);
         return brush;
      }
   }
}

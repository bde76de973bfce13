/*
 * Turns a GDI+ bitmap into a WPF BitmapSource through a GDI bitmap handle, then frees that handle
 * with gdi32 DeleteObject.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Creative.MinecraftScan.Utils
{
   internal class ConvertBitmap
   {
      [DllImport("gdi32.dll")]
      public static extern bool DeleteObject(IntPtr handle);

      public static BitmapSource BitmapToBitmapSource(System.Drawing.Bitmap bitmap)
      {
         IntPtr intPointer = bitmap.GetHbitmap();

         BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(intPointer, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
         // GetHbitmap creates a new GDI object owned by the caller; without this call each
         // conversion would leak one GDI handle.
         DeleteObject(intPointer);
         return bitmapSource;
      }
   }
}

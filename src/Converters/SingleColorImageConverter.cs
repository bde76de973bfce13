/*
 * Turns a resource key or URI string into an image. A DrawingImage resource is cloned and, when a
 * brush is given, each GeometryDrawing in it is repainted with that brush. A string with no such
 * resource is loaded as a bitmap from a URI. Any failure, such as a bad URI or a failed cast,
 * yields null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Creative.MinecraftScan.Converters
{
  public class SingleColorImageConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      try
      {
        string image = (string)value;

        if(string.IsNullOrEmpty(image))
        {
          return null;
        }

        // Without a parameter the color stays null and the image keeps its own colours.
        Brush color = null;

        // The parameter is either a brush itself or the key of a brush resource.
        if(parameter is Brush manuallyFilledColor)
        {
          color = manuallyFilledColor;
        }
        else if(parameter != null)
        {
          color = (Brush)System.Windows.Application.Current.TryFindResource(parameter);
        }

        // Get Object from Resource.

        var drawingImage = (DrawingImage)System.Windows.Application.Current.TryFindResource(image);

        if(drawingImage == null)
        {
          // With no matching resource, the string must be an absolute URI. A relative one throws
          // and is caught below, returning null.
          var bi = new BitmapImage(new Uri(image));

          return bi;
        }

        // Cloning leaves the shared resource untouched, so other users of it keep its original
        // colours.
        var colorInjectedDrawing = drawingImage.Drawing.Clone();

        // Update Color
        if(color != null) SetDrawingColor(colorInjectedDrawing, color);

        // Create Object

        var colorInjectedDrawingImage = new DrawingImage(colorInjectedDrawing);

        return colorInjectedDrawingImage;
      }
      catch(Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Walks nested DrawingGroups depth-first and replaces the fill brush of each GeometryDrawing.
    /// Other drawing kinds are left as they are.
    /// </summary>
    private void SetDrawingColor(Drawing drawing, Brush brush)
    {
      if(drawing is DrawingGroup dGroup)
      {
        foreach(Drawing cDrawing in dGroup.Children)
        {
          SetDrawingColor(cDrawing, brush);
        }
      }

      if(drawing is GeometryDrawing gDrawing)
      {
        gDrawing.Brush = brush;
      }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return value;
    }
  }
}

/*
 * Carries the inputs of a view transform: two 3D axes, a 2D distance, and whether to translate,
 * scale or rotate.
 */
using System.Windows;
using System.Windows.Media.Media3D;
using Point = System.Windows.Point;

namespace Creative.MinecraftScan.Commands
{
  public enum TransformType
  {
    Translate,
    Scale,
    Rotate
  }

  public class TransformCommandParams
  {
    public Vector3D ForwardDirection;
    public Vector3D SidewardDirection;
    public Vector Distance;
    public TransformType type;
  }
}
